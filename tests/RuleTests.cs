/*
 * Checks how mimic audio arriving in chunks is put together. Pcm lays 16-bit samples out as bytes
 * the way BitConverter writes them, and each call to the RPC here passes a recording id, a chunk
 * index, a chunk count and the chunk's bytes.
 */
using System;
using System.Linq;
using Xunit;

namespace SCP939.Tests
{
    public class RuleTests : Scene
    {
        private static byte[] Pcm(params short[] samples) => samples.SelectMany(BitConverter.GetBytes).ToArray();

        [Fact]
        public void MimicChunksPlayOnceAllHaveComeInAnyOrderAndMalformedOnesAreDropped()
        {
            Play("spawn 0 0", "wait 1");
            // A first chunk of 41 that never completes, a chunk whose index 2 is not below its
            // count of 2, and a chunk with null bytes: none of them gives a clip.
            Scp.Scp939_MimicChunkRPC(3, 0, 41, Pcm(1));
            Scp.Scp939_MimicChunkRPC(3, 2, 2, Pcm(1));
            Scp.Scp939_MimicChunkRPC(3, 0, 1, null);
            Assert.Null(Scp.mimicSource.clip);

            // The same chunk sent twice still leaves recording 7 incomplete.
            Scp.Scp939_MimicChunkRPC(7, 1, 2, Pcm(300, -300));
            Scp.Scp939_MimicChunkRPC(7, 1, 2, Pcm(300, -300));
            Assert.Null(Scp.mimicSource.clip);
            Scp.Scp939_MimicChunkRPC(7, 0, 2, Pcm(16384));
            var samples = new float[Scp.mimicSource.clip.samples];
            Scp.mimicSource.clip.GetData(samples, 0);
            // Chunk 0 comes last yet plays first, and each sample is scaled by 1/32768: 16384
            // becomes 0.5.
            Assert.Equal(new[] { 0.5f, 300 / 32768f, -300 / 32768f }, samples);

            // With Mimic off, a complete one-chunk recording is ignored and the 3-sample clip
            // stays.
            Plugin.Mimic.Value = false;
            Scp.Scp939_MimicChunkRPC(9, 0, 1, Pcm(5));
            Assert.Equal(3, Scp.mimicSource.clip.samples);
        }
    }
}
