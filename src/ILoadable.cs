/// <summary>
/// Declares a single parameterless Execute action for implementing types to carry out.
/// </summary>
interface ILoadable
{
    void Execute();
}
