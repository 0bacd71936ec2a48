/*
 * Carries one installer progress step: a completion percent and a status message.
 */
namespace RalleVex.Setup;

public readonly record struct InstallProgress(double Percent, string Message);
