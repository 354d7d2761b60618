/*
 * String constants naming KRS risk levels, from not checked through clear to high.
 */
namespace PrinoNex.Services;

public static class KrsRiskLevels
{
    public const string NotChecked = "NotChecked";
    public const string OutsideKrs = "OutsideKrs";
    public const string Clear = "Clear";
    public const string Attention = "Attention";
    public const string High = "High";
}
