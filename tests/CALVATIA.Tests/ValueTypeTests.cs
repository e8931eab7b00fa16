/*
 * Checks that the value types accept only well-formed text, and that ElementCreator rejects values
 * that break an element's multiplicity or length.
 */
using System;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Util;
using Xunit;

namespace CALVATIA.Tests
{
    public class ValueTypeTests
    {
        [Fact]
        public void ParsesOnlyWellFormedValues()
        {
            Date date;
            Assert.True(Date.TryParse("2024/03/15", out date));
            Assert.Equal("20240315", (string)date);
            // A month of 13 must be refused.
            Assert.False(Date.TryParse("20241301", out date));
            Time time;
            Assert.True(Time.TryParse("143025.5", out time));
            Assert.Equal("14:30:25.5", time.ToColonTimeString());
            Assert.False(Time.TryParse("1430251234", out time));
            ApplicationEntity ae;
            // Surrounding spaces are trimmed, while a backslash or 17 characters make the value
            // invalid.
            Assert.True(ApplicationEntity.TryParse(" STORESCP ", out ae));
            Assert.Equal("STORESCP", ae.ToString());
            Assert.False(ApplicationEntity.TryParse("A\\B", out ae));
            Assert.False(ApplicationEntity.TryParse("SEVENTEEN_LETTERS", out ae));
            Assert.Throws<FormatException>(() => new UID("1..2"));
            Assert.Throws<FormatException>(() => new DecimalString("1.5abc"));
            Assert.Throws<FormatException>(() => new CodeString("lower"));
            Assert.False(ValuePattern.IsHour.IsMatch("1999"));
        }

        [Fact]
        public void ElementCreatorChecksMultiplicityAndLength()
        {
            var creator = new ElementCreator(Tag.ROWS, TransferSyntaxUIDs.ExplicitLittle);
            // One ushort gives a 2-byte value, and two values are refused for Rows.
            Assert.Equal(2u, creator.Create(false, new ushort[] { 512 }).Length);
            Assert.Throws<ArgumentOutOfRangeException>(() => creator.Create(false, new ushort[] { 1, 2 }));
            creator = new ElementCreator(Tag.STUDY_ID, TransferSyntaxUIDs.ExplicitLittle);
            // 17 characters exceed what SH accepts.
            Assert.Throws<ArgumentOutOfRangeException>(() => creator.Create("", StringVR.SH, "SEVENTEEN_LETTERS"));
            creator = new ElementCreator(0x0009, 0x0010, TransferSyntaxUIDs.ExplicitLittle);
            // Two doubles give 16 bytes, 8 each, and a tag number gives 4.
            Assert.Equal(16u, creator.Create(true, 1.0, 2.0).Length);
            Assert.Equal(4u, creator.Create(new TagNumber(0x0010, 0x0010)).Length);
        }
    }
}
