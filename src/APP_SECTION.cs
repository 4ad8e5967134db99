/// <summary>
/// Three int-backed values numbered from zero: CLIENT, EDITOR and TESTBUILDS.
/// </summary>
public enum APP_SECTION : int {
    CLIENT = 0,
    EDITOR = 1,
    TESTBUILDS = 2,
}
