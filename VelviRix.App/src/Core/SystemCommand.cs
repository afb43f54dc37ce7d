/*
 * Declares tray commands, with None as the zero and default member.
 */
using Avalonia.Controls;
using Avalonia.Media;
using VelviRix.Shared;

namespace VelviRix.App.Core;

public enum SystemCommand { None, Open, Connect, Disconnect, Toggle, Status }
