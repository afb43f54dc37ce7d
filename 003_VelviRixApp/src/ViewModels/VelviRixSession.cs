/*
 * Declares the app's pages and launch phases; unset values default to Home and Launching, their
 * zero members.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using Avalonia.Media;
using VelviRix.App.Core;
using VelviRix.App.Services;
using VelviRix.App.Settings;
using VelviRix.App.Tunnel;

namespace VelviRix.App.ViewModels;

public enum AppPage { Home, Locations, Account, Stats, Settings, Announcements }

public enum AppPhase { Launching, Ready, Offline, UpdateRequired }
