using System.Windows.Forms;
using BRITEREX;
using Xunit;

namespace ModelEx2.Tests
{
    public class ModelExTests
    {
        [Fact]
        public void StartsWithTheWindowAndItsMenus()
        {
            string[] args = new string[0];
            using (ModelEx form = new ModelEx(800, 600, true, "SR1-ModelEx v2.0", ref args))
            {
                Assert.Equal("SR1-ModelEx v2.0", form.Text);
                Assert.Equal(new[] { "File", "View" }, new[] { form.MainMenuStrip.Items[0].Text, form.MainMenuStrip.Items[1].Text });
            }
        }
    }
}
