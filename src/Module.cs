/// <summary>
/// Holds one static method that hands back its integer argument unchanged, negative and zero values
/// included.
/// </summary>
internal class Module
{
    public static int y(int value)
    {
        return value;
    }
}
