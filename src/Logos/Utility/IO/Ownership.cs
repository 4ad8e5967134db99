/*
 * Two int values; default(Ownership) is None because None is zero.
 */
namespace Logos.Utility.IO {
    public enum Ownership : int {
        None = 0,
        Owns = 1,
    }
}
