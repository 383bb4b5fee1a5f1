/*
 * Defines the data structures of a Deflate (RFC 1951) decoder whose setup goes through
 * NativeMethods. InflaterState ties together an InputBuffer, a 32 KB OutputWindow, the literal and
 * distance HuffmanTrees and a DynamicHuffmanState for dynamic block headers. Creating an
 * InflaterState hands the whole input array to SetInput, and creating a HuffmanTree hands its code
 * lengths, together with the new tree, to BuildHuffmanTree.
 */
using System.IO;
using DeviceInterop;

namespace Compression {

  internal static class Deflate {

    internal sealed class InflaterState {
      internal static readonly int[] LengthBase;
      internal static readonly int[] LengthExtra;
      internal static readonly int[] DistanceBase;
      internal static readonly int[] DistanceExtra;
      internal int Mode;
      internal int BitBuffer;
      internal int BitCount;
      internal int Remaining;
      internal int Total;
      internal bool IsLastBlock;
      internal InputBuffer Input;
      internal OutputWindow Output;
      internal DynamicHuffmanState DynamicState;
      internal HuffmanTree LiteralTree;
      internal HuffmanTree DistanceTree;

      /// <summary>
      /// data must not be null, because data.Length is read before SetInput runs. Input and Output
      /// are created first so that SetInput receives a ready InputBuffer.
      /// </summary>
      public InflaterState(byte[] data) {
        Input = new InputBuffer();
        Output = new OutputWindow();
        Mode = 2;
        NativeMethods.SetInput(data, 0, data.Length, Input);
      }
    }

    internal sealed class InputBuffer {
      internal byte[] Buffer;
      internal int Position;
      internal int Length;
      internal uint Checksum;
      internal int BitOffset;

      public InputBuffer() {
      }
    }

    internal sealed class OutputWindow {
      internal int Head;
      internal int Tail;
      /// <summary>
      /// 32768 bytes is the largest back-reference distance Deflate allows, so the window can hold
      /// every earlier byte that a match may copy from.
      /// </summary>
      internal byte[] Window = new byte[32768];

      public OutputWindow() {
      }
    }

    internal sealed class HuffmanTree {
      internal short[] CodeLengths;
      public static readonly HuffmanTree FixedLiteralTable;
      public static readonly HuffmanTree FixedDistanceTable;

      /// <summary>
      /// Builds the fixed Huffman code lengths that Deflate defines. Literal/length symbols 0–143
      /// get 8 bits, 144–255 get 9, 256–279 get 7 and 280–287 get 8. All 32 distance symbols get 5
      /// bits.
      /// </summary>
      static HuffmanTree() {
        byte[] lengths = new byte[288];
        int i = 0;
        while (i < 144) {
          lengths[i++] = 8;
        }
        while (i < 256) {
          lengths[i++] = 9;
        }
        while (i < 280) {
          lengths[i++] = 7;
        }
        while (i < 288) {
          lengths[i++] = 8;
        }
        FixedLiteralTable = new HuffmanTree(lengths);

        lengths = new byte[32];
        i = 0;
        while (i < 32) {
          lengths[i++] = 5;
        }
        FixedDistanceTable = new HuffmanTree(lengths);
      }

      /// <summary>
      /// The lengths array is not stored here. BuildHuffmanTree receives both the lengths and this
      /// instance, so whatever table the tree holds comes from that call.
      /// </summary>
      public HuffmanTree(byte[] lengths) {
        NativeMethods.BuildHuffmanTree(lengths, this);
      }
    }

    /// <summary>
    /// Hlit, Hdist and Hclen carry the dynamic-block header counts of the same names in RFC 1951.
    /// Index, Repeat and RepeatValue track how far code-length reading has got.
    /// </summary>
    internal sealed class DynamicHuffmanState {
      internal static readonly int[] LengthCodeBase;
      internal static readonly int[] DistanceCodeBase;
      internal byte[] LiteralLengths;
      internal byte[] DistanceLengths;
      internal HuffmanTree CodeLengthTree;
      internal int Hlit;
      internal int Hdist;
      internal int Hclen;
      internal int Index;
      internal int Symbol;
      internal int Repeat;
      internal byte RepeatValue;
      internal int Count;
      internal static readonly int[] CodeOrder;

      public DynamicHuffmanState() {
      }
    }

    /// <summary>
    /// Passing false for writable makes Write and SetLength throw NotSupportedException. The stream
    /// reads directly from the caller's array.
    /// </summary>
    internal sealed class ReadOnlyMemoryStream : MemoryStream {
      public ReadOnlyMemoryStream(byte[] buffer) : base(buffer, false) {
      }
    }

    internal sealed class StaticTables {
      private static readonly int[] IntTable;
      internal static readonly byte[] LengthExtraBits;
      private static readonly short[] ShortTable1;
      private static readonly byte[] ByteTable1;
      private static readonly short[] ShortTable2;
      private static readonly byte[] ByteTable2;
    }
  }


}  // end of namespace Compression
