using System;
using VellaTia.Common;
using Xunit;

namespace VellaTia.Controller.Tests
{
    public class FenreLiaTests
    {
        private static FenreLia Create(Uri serviceUri, bool optOut)
        {
            return new FenreLia(serviceUri, new[] { "sfs" }, new HarvesterTemplateService(serviceUri), optOut);
        }

        [Fact]
        public void SetProductInstanceOnlineStr_ReplacesAnEarlierStatus()
        {
            string productInstance = "productLine=LJ400&address=127.0.0.1:1";
            var fenreLia = Create(new Uri("http://127.0.0.1:1"), false);

            fenreLia.SetProductInstanceOnlineStr(ref productInstance, enumOnlineStatus.unknow);
            fenreLia.SetProductInstanceOnlineStr(ref productInstance, enumOnlineStatus.online);

            Assert.Equal("productLine=LJ400&address=127.0.0.1:1&isOnline=online", productInstance);
        }

        [Fact]
        public void FindSolutionDocuments_InvalidProductInstance_GivesAnEmptyResult()
        {
            string productInstance = "productLine=LJ400&serialnumber=CN1";

            var documents = Create(new Uri("http://127.0.0.1:1"), false).FindSolutionDocuments(ref productInstance);

            Assert.Empty(documents);
            Assert.Equal("productLine=LJ400&serialnumber=CN1", productInstance);
        }

        [Fact]
        public void ProductInstance_ReadsNamesIgnoringCase_AndIsValidWithProductLineAndAddress()
        {
            var pi = new ProductInstance("ProductLine=LJ400&SERIALNUMBER=CN1&address=127.0.0.1:8631&isOnline=online");

            Assert.Equal(new[] { "LJ400", "CN1", "127.0.0.1:8631", "online" }, new[] { pi.ProductLine, pi.SerialNumber, pi.Address, pi.OnlineStatus });
            Assert.True(pi.IsValid);
            Assert.False(new ProductInstance("productLine=LJ400&serialnumber=CN1").IsValid);
            Assert.Equal("", new ProductInstance("address=127.0.0.1").OnlineStatus);
        }
    }
}
