/*
 * Covers the client's start-up path: launch arguments parsed into case-folded keys, the check for
 * a played run, the user-data folder layout and its verification, launch parts attached by order
 * with failures turned into boot errors, and the update installer's hand-off arguments. The tests
 * use temporary folders and in-memory parts, so no engine node is needed.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Host;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Update;

namespace Client.Tests.Shell;

public sealed class LaunchTests
{
    [Fact]
    public void Launch_arguments_keep_the_last_of_a_repeated_key_and_ignore_bare_tokens()
    {
        // Keys lose their dashes and case, zone=b wins over zone=a as the later value, and tokens
        // without a value such as bare and --x add no key; the userdata value is trimmed into
        // DataRootOverride.
        var launch = new LaunchArgumentParser().Parse(["--UserData= /tmp/hg ", "bare", "-zone=a", "--ZONE=b", "--x"]);

        Assert.Equal(["userdata", "zone"], launch.Values.Keys);
        Assert.Equal("b", launch.Values["zone"]);
        Assert.Equal("/tmp/hg", launch.DataRootOverride);
    }

    [Fact]
    public void A_capture_or_a_bookmark_run_is_not_played()
    {
        Assert.True(ClientShell.IsPlayed([]));
        // A --capture with a value still counts as played, while a bare --capture or any bookmark
        // does not.
        Assert.True(ClientShell.IsPlayed(["--capture=1", "--windowed"]));
        Assert.False(ClientShell.IsPlayed(["--capture"]));
        Assert.False(ClientShell.IsPlayed(["--bookmark=well"]));
    }

    [Fact]
    public void The_user_data_layout_resolves_under_the_override_and_verifies()
    {
        var temp = Directory.CreateTempSubdirectory().FullName;
        var launch = new LaunchArgumentParser().Parse(["--userdata=" + Path.Combine(temp, "data")]);

        // The fallback root throws, so passing proves the override alone decides the root.
        var layout = UserDataDirectories.Layout(UserDataDirectories.ResolveRoot(launch, () => throw new InvalidOperationException()));

        Assert.Null(UserDataDirectories.Verify(layout));
        Assert.All(UserDataDirectories.WriteTested(layout), folder => Assert.True(Directory.Exists(folder)));
        Assert.Equal(Path.Combine(temp, "data", "Logs"), layout.Logs);

        // A root beneath a file cannot be made: the failure names the root and is an I/O one.
        File.WriteAllText(Path.Combine(temp, "file"), "");
        // Layout only computes paths; the failure shows up in Verify, which names the root it
        // could not create.
        var blocked = UserDataDirectories.Layout(Path.Combine(temp, "file", "data"));
        var error = UserDataDirectories.Verify(blocked);
        Assert.Equal((BootStep.VerifyDirectories, BootErrorKind.Io, blocked.Root), (error?.Step, error?.Kind, error?.Path));
    }

    /// <summary>
    /// A test part that logs +id when attached and -id when detached, or throws on attach when
    /// asked.
    /// </summary>
    private sealed class Part(string id, int order, List<string> log, bool throws = false) : ILaunchPart
    {
        public string Id => id;
        public int Order => order;
        public void Attach(ClientContext context) { if (throws) throw new InvalidOperationException("no"); log.Add("+" + id); }
        public void Detach() => log.Add("-" + id);
    }

    [Fact]
    public void Launch_parts_attach_in_order_a_throwing_part_becomes_a_boot_error_and_the_rest_attach()
    {
        var log = new List<string>();
        var reported = new List<BootError>();
        // The parts below never read the context, and a real one needs engine nodes.
        var context = (ClientContext)RuntimeHelpers.GetUninitializedObject(typeof(ClientContext));

        var runner = LaunchPartRunner.AttachAll(context,
            [new Part("late", 900, log), new Part("b", 100, log), new Part("boom", 300, log, throws: true), new Part("B", 100, log)],
            reported.Add);
        runner.DetachAll();

        // Parts attach by Order, and on a tie B comes ahead of b; boom never attaches, later parts
        // still do, and detaching runs in reverse.
        Assert.Equal(["+B", "+b", "+late", "-late", "-b", "-B"], log);
        var error = Assert.Single(reported);
        Assert.Equal(runner.Errors, reported);
        Assert.Equal("boom", error.Path);
        Assert.StartsWith("launch part boom: attach failed: System.InvalidOperationException: no", error.Message);
    }

    [Fact]
    public void An_ordinary_start_is_no_update_hand_off_and_the_swap_arguments_read_back()
    {
        Assert.Null(UpdateInstaller.ParseApply(["--zone=a"]));
        // A process id that is not a number makes the whole hand-off unreadable.
        Assert.Null(UpdateInstaller.ParseApply([UpdateInstaller.ApplyFlag, "/games/hg", "not-a-pid"]));

        // ApplyArguments and ParseApply round-trip the install root, the process id to wait for
        // and the remaining arguments, one of them containing a space.
        var request = UpdateInstaller.ParseApply([.. UpdateInstaller.ApplyArguments("/games/hg", 42, ["--zone=a", "x y"])]);

        Assert.Equal(("/games/hg", 42), (request?.InstallRoot, request?.WaitPid));
        Assert.Equal(["--zone=a", "x y"], request?.Arguments);
        // On macOS the install root is the folder holding the .app bundle; a path with no bundle
        // gives null.
        Assert.Equal("/games", UpdateInstaller.InstallRootOf("/games/Hg.app/Contents/MacOS/Hg", UpdatePlatform.MacOs));
        Assert.Null(UpdateInstaller.InstallRootOf("/games/hg/Hg", UpdatePlatform.MacOs));
    }
}
