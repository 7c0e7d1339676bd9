namespace Zenvatix.SimplSharp
{
    /// <summary>
    /// An object that a storage helper keeps as JSON under its own key.
    /// </summary>
    public abstract class AStorableObject
    {
        public abstract string StoreKey { get; }
    }
}
