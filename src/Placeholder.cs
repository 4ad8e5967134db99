/// <summary>
/// Internal class with an empty public constructor and no state.
/// </summary>
internal class Placeholder {
    public Placeholder()
    {
    }
}
