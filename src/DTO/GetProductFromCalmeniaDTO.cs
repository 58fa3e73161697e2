/*
 * Terminal connection details plus a start index and offset, both kept as strings.
 */
namespace ServiceAPI.Elvinix.DTO
{
  public  class GetProductFromCalmeniaDTO :TerminalSylaroInfoDTO
    {
        public string StartIndex { get; set; }
        public string OffSet { get; set; }
    }
}
