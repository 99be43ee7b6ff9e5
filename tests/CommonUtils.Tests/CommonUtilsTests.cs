/*
 * Unit tests for the CommonUtils helpers: the compression round trip with its byte-length prefix,
 * lowercase MD5 hex, the split of assembly details into internal and external, and how
 * ResultObject reports success and builds its error text.
 */
using CommonUtils;
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: AssemblyUtils.InternalAssembly("true")]

namespace CommonUtils.Tests
{
    public class CommonUtilsTests
    {
        [Fact]
        public void ZipRoundTripsTextAndPrefixesTheUtf8Length()
        {
            var zipped = CompressionUtils.Zip("ação { \"a\": 1 }");

            Assert.Equal("ação { \"a\": 1 }", CompressionUtils.UnZip(zipped));
            // The first four decoded bytes hold the UTF-8 byte count, not the character count. The
            // text has 15 characters, but ç and ã take two bytes each, which gives 17.
            Assert.Equal(17, BitConverter.ToInt32(Convert.FromBase64String(zipped), 0));
        }

        [Fact]
        public void UnZipStopsAtThePrefixAndRefusesANegativeOne()
        {
            var buffer = Convert.FromBase64String(CompressionUtils.Zip("abcdef"));
            // With the prefix overwritten to 3, UnZip returns only "abc", so the prefix alone sets
            // how many bytes come back. A prefix of -1 must throw InvalidDataException.
            BitConverter.GetBytes(3).CopyTo(buffer, 0);
            Assert.Equal("abc", CompressionUtils.UnZip(Convert.ToBase64String(buffer)));

            BitConverter.GetBytes(-1).CopyTo(buffer, 0);
            Assert.Throws<InvalidDataException>(() => CompressionUtils.UnZip(Convert.ToBase64String(buffer)));
        }

        [Fact]
        public void ComputeMD5GivesLowercaseHex()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", SignatureService.ComputeMD5("abc"));
        }

        [Fact]
        public void AssemblyDetailsSplitInternalFromExternal()
        {
            var details = AssemblyUtils.GetCurrentAssemblyDetails();

            Assert.Equal("CommonUtils.Tests", details.AssemblyData.Name);
            // The expected IsInternal value rests on the assembly-level InternalAssembly("true")
            // attribute above. The referenced CommonUtils is expected among the external
            // references, and no reference among the internal ones.
            Assert.True(details.AssemblyData.IsInternal);
            Assert.Equal("2.5.0-beta", details.AssemblyData.Version);
            var commonUtils = details.ExternalReferenceAssemblyData.Single(query => query.Name == "CommonUtils");
            Assert.Equal("1.0.0.0", commonUtils.Version);
            Assert.Empty(details.InternalReferenceAssemblyData);
        }

        [Fact]
        public void ResultObjectReportsSuccessAndJoinsTheError()
        {
            Assert.True(new ResultObject<int>() { Result = 4 }.IsSuccess);

            var failed = new ResultObject<int>() { ErrorCode = 12, ErrorMessage = "Not found" };
            Assert.False(failed.IsSuccess);
            // The full message is written as message, then the code in brackets; a detail, once
            // set, is appended after " >> ".
            Assert.Equal("Not found (12)", failed.FullErrorMessage);
            failed.ErrorDetail = "card 99";
            Assert.Equal("Not found (12) >> card 99", failed.FullErrorMessage);
        }
    }
}
