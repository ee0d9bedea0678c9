/// <summary>
/// Holds two version string constants on an otherwise empty internal class.
/// </summary>
internal class Maki_ProcessedByFody
{
    internal const string FodyVersion = "6.9.2.0";
    internal const string Costura = "6.0.0";
}
