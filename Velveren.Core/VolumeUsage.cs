/*
 * Holds a volume's total and free space, deriving used space and fill fraction.
 */
namespace Velveren.Core;

public sealed record VolumeUsage(string Id, string Name, string Path, long Total, long Free)
{
    public long Used => Total - Free;

    /// <summary>
    /// A zero or negative total gives 0 instead of dividing.
    /// </summary>
    public double Fraction => Total > 0 ? (double)Used / Total : 0;
}
