/// <summary>
/// Five internal int-backed values; default(UPDATER_STATE) is IDLE, which is zero.
/// </summary>
internal enum UPDATER_STATE : int {
    IDLE = 0,
    DOWNLOAD_INSTALL = 1,
    DOWNLOAD_PATCH = 2,
    INSTALLING = 3,
    PATCHING = 4,
}
