/*
 * Name of a harvested file, paired with its text or null.
 */
namespace VellaTia.Common
{
    public class HarvestedFile
    {
        public string Filename { get; set; }

        public string Text { get; set; }
    }
}
