namespace Calrivan.Client.Shell.Perf;

/// <summary>Three steps, not a free spinner, so a test can name each and a key can cycle them.</summary>
public enum PerfSize { Hidden, Normal, Large }
