using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Board3DLayout: the point under a board position, which drags on the 3D board resolve through.</summary>
    public class BackgammonLayoutTests
    {
        [Fact]
        public void EveryPointBase_LiesOnItsOwnPoint_AndPointsAreMirroredAcrossTheBoard()
        {
            for (int point = 1; point <= 24; point++)
            {
                Vector3 basePosition = Board3DLayout.PointBase(point);
                Assert.Equal("P" + point.ToString("00"), Board3DLayout.PointNameAt(basePosition));
                // Points face each other across the board: 1 and 24, 12 and 13 share a column.
                Vector3 facing = Board3DLayout.PointBase(25 - point);
                Assert.Equal(basePosition.x, facing.x, 3);
                Assert.Equal(-basePosition.z, facing.z, 3);
            }
        }

        [Theory]
        [InlineData(0f, 0f)]          // the bar
        [InlineData(0.3f, -2f)]       // still the bar
        [InlineData(6.6f, 1f)]        // the right frame
        [InlineData(-6.6f, -1f)]      // the left frame
        [InlineData(2f, 5.3f)]        // the far frame
        [InlineData(20f, 0f)]         // off the board
        public void OffThePoints_GivesNoPoint(float x, float z)
        {
            Assert.Equal("", Board3DLayout.PointNameAt(new Vector3(x, 0.25f, z)));
        }

        [Theory]
        [InlineData(6.3f, -3f, "P01")]   // bottom right corner
        [InlineData(0.5f, -3f, "P06")]   // beside the bar, bottom right
        [InlineData(-0.5f, -3f, "P07")]  // beside the bar, bottom left
        [InlineData(-6.3f, 3f, "P13")]   // top left corner
        [InlineData(6.3f, 0.1f, "P24")]  // the far half starts at the middle line
        public void APositionOnTheFelt_GivesThePointOfItsColumnAndHalf(float x, float z, string expected)
        {
            Assert.Equal(expected, Board3DLayout.PointNameAt(new Vector3(x, 0.25f, z)));
        }
    }
}
