namespace TorsaZa.Common.Models
{
    /// <summary>
    /// The file a research request is about.
    /// </summary>
    public class EvroRiaItemDTO
    {
        public string fullpath { get; set; }
        public string hash { get; set; }
        public string sha256 { get; set; }

        public EvroRiaItemDTO(EvroRiaAction action)
        {
            fullpath = action.fullpath;
            hash = action.hash;
            sha256 = action.sha256;
        }
    }
}
