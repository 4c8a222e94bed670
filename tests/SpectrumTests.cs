using System;
using SpectralAnalysis;
using Xunit;

namespace Dormelia.Tests
{
    public class SpectrumTests
    {
        [Fact]
        public void Placeholder() { Assert.Equal(8, RealFFT.SizePow2(5)); }
    }
}
