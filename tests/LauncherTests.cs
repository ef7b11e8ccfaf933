using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly Type Launcher = Assembly.Load("SupportLauncher").GetType("SupportLauncher");

    static Form Open(bool preview)
    {
        var form = (Form)Activator.CreateInstance(Launcher, Private, null, new object[] { preview }, null);
        form.Show();
        return form;
    }

    static T Get<T>(Form form, string field) => (T)Launcher.GetField(field, Private).GetValue(form);

    [Fact]
    public void WindowOpensWithLogoAndPreviewDisablesAccess()
    {
        using (Form form = Open(false))
        {
            Assert.NotNull(((PictureBox)form.Controls[0].Controls[1]).Image);
            Assert.True(Get<Button>(form, "once").Enabled);
            Assert.True(Get<Button>(form, "permanent").Enabled);
            Assert.False(Get<Button>(form, "stop").Enabled);
        }
        using (Form form = Open(true))
        {
            Assert.False(Get<Button>(form, "once").Enabled);
            Assert.False(Get<Button>(form, "permanent").Enabled);
            Assert.StartsWith("Vorschau", Get<Label>(form, "status").Text);
        }
    }
}
