/*
 * Declares licence check results; an unset value reads as Valid, the zero member.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace VelviRix.App.Core;

public enum LicenseCheck { Valid, Revoked, Unknown }
