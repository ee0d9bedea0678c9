using System;
using Costura;
using Xunit;

namespace Maki.Tests
{
    public class AssemblyLoaderTests
    {
        [Fact]
        public void ResolveAssemblyFindsALoadedAssemblyBySimpleNameAndCulture()
        {
            var maki = typeof(Program).Assembly;
            Assert.Same(maki, AssemblyLoader.ResolveAssembly(null, new ResolveEventArgs("Maki, Version=9.8.7.6, Culture=neutral, PublicKeyToken=null")));
            Assert.Null(AssemblyLoader.ResolveAssembly(null, new ResolveEventArgs("Maki, Version=9.8.7.6, Culture=de-DE, PublicKeyToken=null")));
            Assert.Null(AssemblyLoader.ResolveAssembly(null, new ResolveEventArgs("No.Such.Assembly")));
        }
    }
}
