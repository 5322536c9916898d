/*
 * Enumerates four named states, numbered zero to three in declaration order.
 */
namespace WelteVia.Services;

public enum CarInstallState
{
    Current,
    Missing,
    Outdated,
    Broken
}
