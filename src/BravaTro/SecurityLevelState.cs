/*
 * Three security level states, NORMAL, FULL_SECURE and REVERT, with explicit values 0 to 2.
 */
namespace BravaTro;

public enum SecurityLevelState
{
    NORMAL = 0,
    FULL_SECURE = 1,
    REVERT = 2
}
