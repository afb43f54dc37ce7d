namespace VelviRix.App.Core;

/// One concrete server a group fans out to — returned by `/data/find`.
public sealed record ServerConfig(string ServerName, string Link);
