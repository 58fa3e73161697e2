using ServiceAPI.Elvinix.DTO;

namespace ServiceAPI.Elvinix.Repository
{
    /// <summary>
    /// A row of the TerminalElvinix table; columns map to the inherited properties by name.
    /// </summary>
    public class TerminalElvinix : TerminalSylaroInfoDTO
    {
    }
}
