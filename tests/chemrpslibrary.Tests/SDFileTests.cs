/*
 * Checks how SD files are read before registration: settings lookups, listing a file's data field
 * names, and validating each record's compound ID. Field listing and validation run on LF files
 * and on CRLF copies made on the fly. Crlfcopy writes the copy into the same sdfiles folder and
 * returns its name, which the library then opens like the original. Error paths are pinned by
 * their exact message texts: empty field name, missing file, and a file with no registerable
 * records.
 */
using Xunit;

// the registration tests share one database and the console
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace chemrps.Tests
{
    public class SDFileTests
    {
        private readonly chemrpslibrary library = new chemrpslibrary();

        // SDFilepath is "sdfiles", beside the test assembly: the files with CRLF line ends are made from the LF ones
        internal static string Crlfcopy(string filename)
        {
            // The copy is rewritten on every call, replacing an earlier one. Turning each \n into
            // \r\n needs a source with LF ends only, since an existing \r\n would become \r\r\n.
            string crlfname = "crlf_" + filename;
            File.WriteAllText(Path.Combine("sdfiles", crlfname), File.ReadAllText(Path.Combine("sdfiles", filename)).Replace("\n", "\r\n"));
            return crlfname;
        }

        [Fact]
        public void Test_names_the_service()
        {
            // The service description must match exactly.
            Assert.Equal("ChemRPS ASP.NET Core 3.1 WEB API", library.Test());
        }

        [Fact]
        public void Settings_lookups_return_the_shipped_values()
        {
            // This lookup returns the bare string, while the next three wrap their value in a
            // result with bError.
            Assert.Equal("Host=localhost;Port=5432;Database=chemrps", library.GetUserDBConnectinfo());
            var chemrpsdb = library.GetchemrpsDBConnectinfo();
            Assert.False(chemrpsdb.bError);
            Assert.Equal("Host=localhost;Port=5432;Database=chemrps", chemrpsdb.dbconnectstring);
            var authenticatordb = library.GetBCFAuthenticatorDBConnectinfo();
            Assert.False(authenticatordb.bError);
            // Only a fragment is checked, so the rest of the authenticator connection string is
            // not pinned down.
            Assert.Contains("User Id=bcf_authenticator", authenticatordb.dbconnectstring);
            var urlprefix = library.GetchemrpsserviceURLPrefixinfo();
            Assert.False(urlprefix.bError);
            Assert.Equal("http://localhost:5000/chemrps/", urlprefix.chemrpsserviceurlprefix);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetSDFileExternalfieldnames_lists_the_fields_of_the_first_record(bool crlf)
        {
            // Both InlineData runs must give the same answer, so line-end style must not change
            // parsing.
            var result = library.GetSDFileExternalfieldnames(crlf ? Crlfcopy("fields.sdf") : "fields.sdf");
            Assert.False(result.bError, result.errortext);
            Assert.Equal(1, result.numberofsdfilerecordsfound);
            // fields.sdf has one record, and its data field names come back in file order.
            Assert.Equal(new[] { "ID", "SUPPLIER" }, result.externalfieldnames);
        }

        [Fact]
        public void GetSDFileExternalfieldnames_reports_files_without_fields_and_missing_files()
        {
            // A file with no usable field is reported by message; a missing file is caught and its
            // text is given the method name as a prefix.
            var result = library.GetSDFileExternalfieldnames("nofields.sdf");
            Assert.True(result.bError);
            Assert.Equal("No suitable compound ID field name found", result.errortext);
            result = library.GetSDFileExternalfieldnames("missing.sdf");
            Assert.True(result.bError);
            Assert.StartsWith("Exception in GetSDFileExternalfieldnames.", result.errortext);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ValidateSDFile_gives_each_record_its_compound_ID_or_error(bool crlf)
        {
            // validate.sdf has four records, one valid and three each failing a different check.
            // bWarnings is set while bError stays false because one record is still registerable.
            var result = library.ValidateSDFile(crlf ? Crlfcopy("validate.sdf") : "validate.sdf", "ID");
            Assert.False(result.bError, result.errortext);
            Assert.True(result.bWarnings);
            Assert.Equal(4, result.numberofvalidatedsdfilerecords);
            Assert.Equal(1, result.numberofregisterablesdfilerecords);
            Assert.Equal("VAL-1", result.validationresultitems[0].compoundid);
            // A valid record has an empty error list; serrormessages holds the joined text for the
            // failing ones.
            Assert.Empty(result.validationresultitems[0].errormessages);
            Assert.Equal("Incorrect SDFile record", result.validationresultitems[1].serrormessages);
            Assert.Equal("Compound ID field not found", result.validationresultitems[2].serrormessages);
            Assert.Equal("Empty compound ID", result.validationresultitems[3].serrormessages);
            // The counters come in a fixed order and add up to the 4 records: 1 + 1 + 0 + 1 + 1.
            Assert.Equal(new[] { "Valid:1", "Incorrect:1", "Empty molfile:0", "Compound ID field not found:1", "Empty compound ID:1" },
                result.items.Select(item => item.context + ":" + item.value));
        }

        [Fact]
        public void ValidateSDFile_reports_an_empty_field_name_and_a_missing_file()
        {
            // The empty field name is caught even though the file exists.
            var result = library.ValidateSDFile("validate.sdf", "");
            Assert.True(result.bError);
            Assert.Equal("Empty compound ID field name", result.errortext);
            result = library.ValidateSDFile("missing.sdf", "ID");
            Assert.True(result.bError);
            // The file system's own message follows 'Message: ', so only its start is compared.
            Assert.StartsWith("Problems reading input sdfile. Message: Could not find file", result.errortext);
        }

        [Fact]
        public void ValidateSDFile_reports_a_file_without_registerable_records()
        {
            // With no registerable record the whole result is an error, yet the per-record items
            // are still filled, so the cause can be shown.
            var result = library.ValidateSDFile("nofields.sdf", "ID");
            Assert.True(result.bError);
            Assert.Equal("List of registerable compounds empty", result.errortext);
            Assert.Equal("Compound ID field not found", result.validationresultitems[0].serrormessages);
        }
    }
}
