namespace Orquesta.BusinessLogic
{
    /// <summary>
    /// Cache of the back end: mini-plans, tiposVariables, the context of an operation waiting on a screen
    /// and the server variables of each cacheToken.
    /// </summary>
    public interface ICache
    {
        object? Get(string key);
        void Set(string key, object? value);
        void Set(string key, object? value, TimeSpan expiracion);
        void Remove(string key);
    }
}
