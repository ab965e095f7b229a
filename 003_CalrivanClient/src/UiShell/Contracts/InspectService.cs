using Godot;
using Calrivan.Client.UiShell.Notifications;

namespace Calrivan.Client.UiShell.Contracts;
