using System.Text;
using Xunit;

namespace CetsBoot.Tests
{
    /// <summary>
    /// Late-bound calls on a plain .NET object, the path that COM objects take too. CreateInstance
    /// and Release need Windows COM, which Mono lacks.
    /// </summary>
    public class ComHelperTest
    {
        [Fact]
        public void GetSetAndCallReachPropertiesAndMethods()
        {
            StringBuilder text = new StringBuilder("abc");
            ComHelper.Set(text, "Length", 2);
            Assert.Equal(2, ComHelper.Get(text, "Length"));
            Assert.Same(text, ComHelper.Call(text, "Append", "d"));
            Assert.Equal("abd", text.ToString());
        }
    }
}
