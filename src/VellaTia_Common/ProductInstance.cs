namespace VellaTia.Common
{
    /// <summary>
    /// The values of a product instance string: name=value pairs split by '&amp;'
    /// </summary>
    public class ProductInstance
    {
        public ProductInstance(string productInstance)
        {
            ProductLine = SerialNumber = Address = OnlineStatus = "";
            foreach (var pair in productInstance.Split('&'))
            {
                int equalPosition = pair.IndexOf('=');
                if (equalPosition < 0) continue;
                string value = pair.Substring(equalPosition + 1);
                switch (pair.Substring(0, equalPosition).ToLowerInvariant())
                {
                    case "productline": ProductLine = value; break;
                    case "serialnumber": SerialNumber = value; break;
                    case "address": Address = value; break;
                    case "isonline": OnlineStatus = value; break;
                }
            }
        }

        public string ProductLine { get; private set; }

        public string SerialNumber { get; private set; }

        public string Address { get; private set; }

        public string OnlineStatus { get; private set; }

        /// <summary>
        /// Gets whether the product line and the address are both given
        /// </summary>
        public bool IsValid
        {
            get { return !Utilities.IsNullOrWhiteSpace(ProductLine) && !Utilities.IsNullOrWhiteSpace(Address); }
        }
    }
}
