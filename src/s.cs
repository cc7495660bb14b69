interface ILoadable
{
    void Execute();
}
