namespace TorsaZa.Common.Models
{
    public class RemainingPercentComplete
    {
        public int PercentComplete { get; set; }
        public string TimeRemaining { get; set; }
    }
}
