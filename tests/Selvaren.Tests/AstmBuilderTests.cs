/*
 * Checks SelvarenAstmBuilder as these assertions pin it down. It must wrap a message's
 * CR-separated records in numbered, checksummed frames, and it must build the records for a
 * RequestPost. Frames splits the wrapped bytes on CR LF, so each list entry is one frame without
 * its line end, and the assertions index into those strings by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selvaren.Astm;
using Selvaren.Models;
using Xunit;

namespace Selvaren.Tests
{
    public class AstmBuilderTests
    {
        private static List<string> Frames(byte[] bytes) =>
            Encoding.UTF8.GetString(bytes).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();

        [Fact]
        public void Frames_carry_numbers_one_to_seven_then_zero_and_a_checksum_of_their_body()
        {
            var message = string.Join("\r", Enumerable.Range(1, 9).Select(i => "R|" + i));
            var frames = Frames(SelvarenAstmBuilder.WrapInAstmFrames(message));

            // Nine records give nine frames, and f[1] is the character right after STX. The frame
            // numbers therefore run 1 to 7, wrap to 0, then go on with 1.
            Assert.Equal("123456701", string.Concat(frames.Select(f => f[1])));
            // STX '1' "R|1" CR ETX: '1'+'R'+'|'+'1'+CR+ETX = 49+82+124+49+13+3 = 320 -> 0x40
            Assert.Equal("\u00021R|1\r\u000340", frames[0]);
        }

        [Fact]
        public void Long_record_is_split_with_etb_and_only_its_last_piece_ends_the_record()
        {
            // A 300-character record does not fit in one frame, so it must come out as exactly
            // two.
            var frames = Frames(SelvarenAstmBuilder.WrapInAstmFrames("C|" + new string('x', 300)));

            Assert.Equal(2, frames.Count);
            // In the first piece, ETB (0x17) sits three characters from the end, just before the
            // two checksum characters. The piece carries no CR because the record is not yet
            // finished.
            Assert.Equal('\u0017', frames[0][frames[0].Length - 3]);
            Assert.DoesNotContain("\r", frames[0]);
            // Once the two checksum characters are cut off, the second piece must end with the
            // record's last data character, its CR and ETX.
            Assert.EndsWith("x\r\u0003", frames[1].Substring(0, frames[1].Length - 2));
        }

        [Fact]
        public void Order_message_lists_each_test_in_the_order_record()
        {
            var order = new RequestPost { UritId = 42, NameOfOwner = "Иванова", NameOfAnimal = "Мурка", RequestDate = "20261215", ResearchRequest = new List<string> { "ALB", " CRP " } };

            var records = SelvarenAstmBuilder.BuildOrderMessage(order).Split('\r');

            // The message holds four records, and records[0] is not checked here. Each test code
            // is trimmed (" CRP " becomes CRP), prefixed with ^^^ and joined with a backslash.
            Assert.Equal(4, records.Length);
            Assert.Equal("P|1||42||Иванова^Мурка|||", records[1]);
            Assert.Equal("O|1|42||^^^ALB\\^^^CRP|R|20261215", records[2]);
            Assert.Equal("L|1|N", records[3]);
        }

        [Fact]
        public void Order_without_tests_or_number_is_refused()
        {
            // An empty test list and a zero UritId each make the builder throw ArgumentException.
            Assert.Throws<ArgumentException>(() => SelvarenAstmBuilder.BuildOrderMessage(new RequestPost { UritId = 5, ResearchRequest = new List<string>() }));
            Assert.Throws<ArgumentException>(() => SelvarenAstmBuilder.BuildOrderMessage(new RequestPost { UritId = 0, ResearchRequest = new List<string> { "ALB" } }));
        }
    }
}
