/*
 * Checks the plug-in's value helpers through their results alone: sex codes to gender names,
 * moving between null and DBNull, text of an object, defaults for null, enum names and the
 * innermost exception. The first test covers the usual case of each helper, and the others cover
 * their edge cases.
 */
using System;
using System.IO;

using Xunit;

namespace Quarelix.SyncSide.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void ValueHelpers()
        {
            Assert.Equal("Female", "F".ConvertSLSexToGender());
            Assert.Null(DBNull.Value.DbNullToNull());
            Assert.Equal(DBNull.Value, ((object)null).NullToDbNull());
            Assert.True(DBNull.Value.IsDbNull());
            Assert.Equal("42", 42.ToStringFromObject());
            Assert.Equal(7, ((int?)null).DefaultIfNull(7));
            Assert.Equal("Friday", DayOfWeek.Friday.EnumToString());
            // With three exceptions nested, only the message of the deepest one, "root", comes
            // back.
            Assert.Equal("root", new Exception("top", new IOException("middle", new ArgumentException("root"))).GetInnerException().Message);
        }

        [Fact]
        public void SexCodes_AreMatchedWithoutCase_UnknownOnesPassUnchanged_NullThrows()
        {
            // Codes match without regard to case, so "m" gives Male. A code the helper does not
            // know, such as "X", and the empty string come back unchanged. Null is not guarded and
            // throws NullReferenceException.
            Assert.Equal("Male", "GAWECA".ConvertSLSexToGender());
            Assert.Equal("Female", "Weca".ConvertSLSexToGender());
            Assert.Equal("Male", "m".ConvertSLSexToGender());
            Assert.Equal("Unknown", "U".ConvertSLSexToGender());
            Assert.Equal("", "".ConvertSLSexToGender());
            Assert.Equal("X", "X".ConvertSLSexToGender());
            Assert.Throws<NullReferenceException>(() => ((string)null).ConvertSLSexToGender());
        }

        [Fact]
        public void Nulls_OtherValuesPassUnchanged_AndEmptyArraysAndBlanksAreNoValue()
        {
            Assert.Null(((object)null).DbNullToNull());
            Assert.Equal("a", "a".DbNullToNull());
            Assert.Equal("a", "a".NullToDbNull());
            Assert.False(((object)null).IsDbNull());
            Assert.Equal("", ((object)null).ToStringFromObject());
            // The text is trimmed before it is checked, so " [] " counts as no value just as
            // blanks do, while " x " comes back trimmed.
            Assert.Equal("", " [] ".ToStringFromObject());
            Assert.Equal("", "   ".ToStringFromObject());
            Assert.Equal("x", " x ".ToStringFromObject());
            Assert.Equal(3, ((int?)3).DefaultIfNull(7));
            // A number that names no member of the enum gives null rather than the digits.
            Assert.Null(((DayOfWeek)99).EnumToString());
            var alone = new Exception("alone");
            // An exception with no inner one is itself the innermost, and the same instance comes
            // back.
            Assert.Same(alone, alone.GetInnerException());
        }
    }
}
