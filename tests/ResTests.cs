/*
 * Checks that every static string property of Res, looked up through reflection, resolves to a
 * non-empty resource value.
 */
using System.Reflection;
using Resources;
using Xunit;

public class ResTests
{
    [Fact]
    public void EveryStringComesFromAppGlobalResources()
    {
        Assert.Equal("Add track", Res.addTrack);
        foreach (var property in typeof(Res).GetProperties(BindingFlags.Static | BindingFlags.NonPublic))
        {
            if (property.PropertyType == typeof(string)) Assert.False(string.IsNullOrEmpty((string)property.GetValue(null)), property.Name);
        }
    }
}
