namespace CodeSafe.App;

public sealed class GeneratorWindow : DialogBase
{
    public GeneratorWindow(bool pick) : base("Generator", 480) { }
}
