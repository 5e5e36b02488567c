/*
 * Callback signatures for a progress percent, completion with its sender, and text messages.
 */
namespace SoftRepairTool
{
    public delegate void TShowPercent(int Precent);
    public delegate void TComplete(object sender);
    public delegate void TOutInfo(string Info);
}
