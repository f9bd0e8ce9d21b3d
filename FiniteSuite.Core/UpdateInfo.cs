/*
 * Whether the server has a newer version, and that version's string.
 */
namespace FiniteSuite.Core;

public sealed record UpdateInfo(bool Available, string Version);
