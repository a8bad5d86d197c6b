/*
 * Camera resolution profiles, listed from Default up to Extreme.
 */
namespace ZombieCam;

public enum ZombieCamResolutionProfile
{
    Default,
    High,
    VeryHigh,
    Ultra,
    Extreme
}
