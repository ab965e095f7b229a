using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Lists;

// The one result a ListPipeline.Run produces — sort, filter, then the visible slice.
public sealed record ListPage<T>(IReadOnlyList<T> Filtered, IReadOnlyList<T> Active, int Page, int PageCount);
