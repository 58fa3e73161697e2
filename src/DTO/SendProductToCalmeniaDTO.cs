using ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI;
using System.Collections.Generic;

namespace ServiceAPI.Elvinix.DTO
{
    /// <summary>
    /// The products to write to the terminal's scale, each at its own memory number.
    /// </summary>
    public class SendProductToCalmeniaDTO : TerminalSylaroInfoDTO
    {
        public List<ProductModel> ProductModels { get; set; }
    }
}
