namespace SampleLib;

/// <summary>The sample assembly that the demos and tests open and edit.</summary>
public class Banner
{
    public string Title = "banner";

    public int Width { get; set; } = 40;

    public string Render() => Title.PadRight(Width);

    public static string SecretMessage() => "the original secret";

    /// <summary>
    /// Describe(4) returns "many" and Describe(3) returns "few".
    /// </summary>
    public static string Describe(int count)
    {
        var limit = 3;
        if (count > limit)
            return "many";
        return "few";
    }

    /// <summary>
    /// Text that is not a number returns "none"; numbers other than 0, 1 or 2 leave the switch and
    /// return "many".
    /// </summary>
    public static string Spell(string number)
    {
        try
        {
            switch (int.Parse(number))
            {
                case 0: return "zero";
                case 1: return "one";
                case 2: return "two";
            }
        }
        catch (System.FormatException)
        {
            return "none";
        }
        return "many";
    }
}
