/*
 * The owner of a device: handed in by the host program that creates the device.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>Owner of a device, handed in by the host program.</summary>
    public interface ICPLLCOwner
    {
    }
}
