using Calrivan.Client.Localization.Contracts;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Calrivan.Client.UiShell.Lists;

// The line a list screen or its window shows: localized at draw; without a localizer the source is formatted invariantly.
internal static class ListText
{
    internal static string Text(ILocalizer localizer, string source, params object[] args)
    {
        bool hasArgs = args.Length != 0;

        // With no localizer and no args, the source is returned raw, so braces in it are not read
        // as format items.
        if (localizer == null && hasArgs == false)
            return source;

        if (localizer == null)
            return string.Format(CultureInfo.InvariantCulture, source, args);

        // Without args, the one-argument Get is used.
        return hasArgs == false ? localizer.Get(source) : localizer.Get(source, args);
    }
}
