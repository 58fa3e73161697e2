/*
 * Plain data holder for a terminal: company and terminal names, a port number, two IP addresses as
 * strings and an optional Guid that may be null.
 */
using System;

namespace ServiceAPI.Elvinix.DTO
{
    public class TerminalSylaroInfoDTO
    {
        public string TerminalCompanyName { get; set; }
        public string TerminalName { get; set; }
        public string ElvinixName { get; set; }
        public int TerminalPort { get; set; }
        public string TerminalIP { get; set; }
        public string RemoteIP { get; set; }
        public Guid? UcGuid { get; set; }
    }
}
