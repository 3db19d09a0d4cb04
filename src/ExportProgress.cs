/*
 * Carries one export progress report: a percentage and a message to show.
 */
namespace TorviRo;

public sealed record ExportProgress(int Percent, string Message);
