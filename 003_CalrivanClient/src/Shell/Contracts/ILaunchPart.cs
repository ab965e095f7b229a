namespace Calrivan.Client.Shell.Contracts;

/// <summary>One piece of the client that is attached at launch, in <see cref="Order"/>, and detached at shutdown.</summary>
public interface ILaunchPart
{
    public string Id { get; }

    /// <summary>See <see cref="LaunchOrder"/>.</summary>
    public int Order { get; }

    public void Attach(ClientContext context);

    /// <summary>
    /// Runs at shutdown, the counterpart of Attach.
    /// </summary>
    public void Detach();
}
