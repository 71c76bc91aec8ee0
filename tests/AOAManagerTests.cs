using Xunit;

namespace AOA.Tests
{
    public class AOAManagerTests
    {
        [Fact]
        public void SendDataWithNoPhoneLogsAndReturns()
        {
            int before = Global.Current.AOAHistory.Length;
            AOAManager.SendData("hello");
            Assert.True(Global.Current.AOAHistory.Length > before);
        }
    }
}
