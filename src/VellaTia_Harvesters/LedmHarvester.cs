namespace VellaTia.Harvesters
{
    /// <summary>
    /// Requests the device's LEDM xml files; a device that gives no answer gives the LEDM time-out text
    /// </summary>
    public class LedmHarvester : NetApiHarvester
    {
        public const string TimeoutText = "HPSaHPsA LEDM TIMEOUT HPsA";

        protected override string NoAnswerText
        {
            get { return TimeoutText; }
        }
    }
}
