namespace AFDAU_Config_Tool
{
    /// <summary>
    /// The name the user gives a download: the folder under "AFDAU Logs" that its logs go in.
    /// </summary>
    public class LogSetId
    {
        public string Name { get; set; }
    }
}
