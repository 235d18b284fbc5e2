/// <summary>
/// Marks the assembly as processed by Fody and records the weaver versions.
/// </summary>
internal class ProcessedByFody
{
    internal const string FodyVersion = "6.0.0.0";
    internal const string Costura = "4.1.0.0";
}
