/// <summary>
/// Two int-backed values: LOGIN is zero and LAUNCHER is one.
/// </summary>
public enum LAUNCHER_SECTION : int {
    LOGIN = 0,
    LAUNCHER = 1,
}
