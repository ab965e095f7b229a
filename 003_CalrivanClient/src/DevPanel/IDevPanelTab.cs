namespace Calrivan.Client.DevPanel;

/// <summary>One tab of the developer panel.</summary>
public interface IDevPanelTab
{
    string Id { get; }
    string Title { get; }
    int Order { get; }

    /// <summary>Build the tab content.</summary>
    DevPanelTabContent Build(DevPanelContext context);
}
