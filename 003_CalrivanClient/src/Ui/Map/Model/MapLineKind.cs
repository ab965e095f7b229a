/*
 * Five map line kinds as a plain enum; Path is zero.
 */
namespace Calrivan.Client.Ui.Map.Model;

public enum MapLineKind { Path, Fence, Wall, Door, Water }
