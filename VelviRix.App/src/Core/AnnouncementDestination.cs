/*
 * Declares where an announcement can lead; an unset value defaults to Main, the zero member.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace VelviRix.App.Core;

public enum AnnouncementDestination { Main, Settings, About, Premium, Help }
