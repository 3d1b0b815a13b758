/*
 * Runs the library's registration paths against one shared database: a connection check, the
 * mapping of user initials to a database login, and three ways of loading an SD file. Each load is
 * judged by its summary items, counts and per-record messages. Userinfo at the end turns initials
 * into the login object that the search tests pass to lookup and query methods. Because the
 * database outlives each test, duplicate compound IDs and structures are refused, or renamed in
 * the demo mode.
 */
using Xunit;

// against the stand-in registration database that stubs/setup-db.sh creates anew; every SD file has structures of its own
namespace chemrps.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own library
        /// object; state that crosses tests lives only in the database and the console.
        /// </summary>
        private readonly chemrpslibrary library = new chemrpslibrary();

        [Fact]
        public void DBConnectTest_connects_as_the_viewer()
        {
            // Passes only on this exact success text; a connection failure returns some other text
            // and shows up as the assertion's difference.
            Assert.Equal("Test successful", library.DBConnectTest());
        }

        [Fact]
        public void GetDBuser_maps_initials_to_a_login()
        {
            var result = library.GetDBuser("viewer");
            // errortext is passed as the assertion message, so a failed lookup prints its reason.
            Assert.False(result.bError, result.errortext);
            Assert.Equal("example$viewer", result.dbusername);
            Assert.Equal("<viewer-db-password>", result.dbpassword);
        }

        [Fact]
        public void RegisterSDFile_registers_new_records_and_refuses_duplicates_and_unreadable_structures()
        {
            // register.sdf has five records: two register cleanly, one has a structure the toolkit
            // cannot parse, and two repeat a compound ID or a structure.
            var result = library.RegisterSDFile("register.sdf", "ID");
            Assert.False(result.bError, result.fatalerrortext);
            // Summary items come in a fixed order: registered, warnings, errors. Joining context
            // and value lets the whole list be compared at once. Only the unreadable record counts
            // under Registration errors, while the two refused duplicates do not.
            Assert.Equal(new[] { "Registered:2", "Registration warnings:0", "Registration errors:1" },
                result.items.Select(item => item.context + ":" + item.value));
            // 5 processed = 2 registered without problems + 3 with errors.
            Assert.Equal(5, result.numberofprocessedsdfilerecords);
            Assert.Equal(2, result.numberofregisteredrecordswithoutproblems);
            Assert.Equal(3, result.numberofrecordswitherrors);
            var records = result.processedsdfilerecords;
            Assert.Equal("C2H6O", records[0].sumformula);
            // Compared as a double by exact equality, so the library must return the weight
            // already rounded to three decimals.
            Assert.Equal(46.069, records[0].molweight);
            Assert.Contains("<svg", records[0].picture);
            Assert.Equal("C2H7N", records[1].sumformula);
            Assert.True(result.bRegistrationError);
            // Record numbers start at 1: record 3, REG-3, is the unreadable one, and the parser's
            // text follows 'Message: '.
            Assert.StartsWith("Error registering record 3 Compound ID REG-3 Message: ", result.sregistrationerrors);
            Assert.Contains("RDKit can not read the molfile", records[2].serrormessages);
            // Each refused record carries two lines joined by \n, the finding and then the
            // refusal, and both repeat the record number and ID.
            Assert.Equal("Record 4 Compound ID REG-1 Message: Duplicate compound ID found.\nRecord 4 Compound ID REG-1 Message: Duplicate compound ID can not be registered", records[3].serrormessages);
            // AllowDuplicatestructureregistration is false
            Assert.Equal("Record 5 Compound ID REG-4 Message: Duplicate structure found\nRecord 5 Compound ID REG-4 Message: Duplicate structure can not be registered", records[4].serrormessages);
        }

        [Fact]
        public void RegisterSDFileDemoversion_renames_repeated_compound_IDs()
        {
            // In this mode a repeated compound ID is not refused. The second and third DEMO-1 get
            // _2 and _3 appended and still count as registered, and each rename adds one warning,
            // giving 3 registered and 2 warnings.
            var result = library.RegisterSDFileDemoversion("demo.sdf", "ID");
            Assert.False(result.bError, result.fatalerrortext);
            Assert.Equal(new[] { "DEMO-1", "DEMO-1_2", "DEMO-1_3" }, result.processedsdfilerecords.Select(record => record.compoundname));
            Assert.Equal(new[] { "Registered:3", "Registration warnings:2", "Registration errors:0" },
                result.items.Select(item => item.context + ":" + item.value));
            Assert.Equal("Record 3 Compound ID DEMO-1 Message: Duplicate compound ID found.\nRecord 3 Compound ID DEMO-1 Message: Change compound ID to DEMO-1_3 to make ID unique",
                result.processedsdfilerecords[2].swarningmessages);
            // The renamed ID is looked up in lower case and still found, so the lookup ignores
            // case.
            Assert.Equal("C3H9N", library.RetrieveStructureinformationforcompoundidlist(new List<string> { "demo-1_2" }, Userinfo("viewer")).compounditemlist.Single().sumformula);
        }

        [Fact]
        public void RegisterSDFileBulkload_shows_its_progress_on_the_console()
        {
            // Console output goes into a StringWriter so the progress lines can be compared. The
            // finally restores the old writer even if the call throws; otherwise later tests would
            // write into this buffer.
            var console = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(console);
            chemrpslibrary.RegisterSDFileBulkloadresult result;
            try
            {
                result = library.RegisterSDFileBulkload("bulk.sdf", "ID");
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.False(result.bError, result.fatalerrortext);
            // One line per step: two counts first, then one line per record. Splitting on the
            // platform newline and dropping empty entries ignores the final line end.
            Assert.Equal(new[] { "Found 3 sdfile records", "Found 3 registerable compounds", "Process SDFile record 1 from 3 total records",
                "Process SDFile record 2 from 3 total records", "Process SDFile record 3 from 3 total records" },
                console.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(2, result.numberofregisteredrecords);
            // A duplicate structure is reported here as a validation error rather than a
            // registration error: 2 registered + 1 invalid = 3 records.
            Assert.Equal(1, result.numberofvalidationerrors);
            Assert.Equal("Error validating record 3 Compound ID BULK-3 Message: Duplicate structure found", result.registrationerrors.Single());
        }

        // the login that GetDBuser maps the initials to, as a caller hands it on
        internal static chemrpslibrary.userinfo Userinfo(string userinitials)
        {
            // The method is static, so it builds its own library; only the two login fields are
            // copied into userinfo.
            var dbuser = new chemrpslibrary().GetDBuser(userinitials);
            return new chemrpslibrary.userinfo { dbusername = dbuser.dbusername, dbpassword = dbuser.dbpassword };
        }
    }
}
