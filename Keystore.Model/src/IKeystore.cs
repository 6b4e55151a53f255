namespace Keystore.Model
{
    /// <summary>
    /// A store of meter keys.
    /// </summary>
    public interface IKeystore
    {
    }
}
