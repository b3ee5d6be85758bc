/*
 * Declares a three-value enum whose first member, None, is zero and therefore the default value.
 */
namespace DorreTro
{
    public enum ServerStart { None, Gui, Console }
}
