using System;
using System.Collections.Generic;

namespace Calrivan.Client.DevPanel;

/// <summary>everything a generic settings tab needs: what its GUI should read and say, and what
/// to do with the values that changed</summary>
public sealed record DevPanelTabContent(IReadOnlyList<DevSetting> Settings, Action<DevSettingValues> Apply);
