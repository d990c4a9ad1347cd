/*
 * Lists the cursor shapes the app can ask for.
 */
namespace ValbeTo.Common;

public enum CursorIcon
{
    Wait = 0,
    Hand = 1,
    Arrow = 2,
    IBeam = 3,
    Cross = 4,
    SizeAll = 5
}
