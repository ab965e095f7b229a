using Godot;

namespace Calrivan.Client.UiShell.Contracts;
