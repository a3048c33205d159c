namespace ems.utilities.Functions
{
    /// <summary>
    /// Blob storage and token helpers of the controllers.
    /// </summary>
    public class Fnazurestorage
    {
    }
}
