/*
 * Runs ID, property and structure searches over compounds that SearchData registers once for the
 * class. Queries are anonymous objects serialised with Newtonsoft.Json into the rule format
 * FastExecutequery reads: an AND over rules, each naming a field, type, operator and value, plus a
 * setdomain flag for searching inside the previous result. Search keeps only the Q- hits, in the
 * order returned, so records left by other tests do not change the expected lists. Logins come
 * from RegistrationTests.Userinfo, and the previous result depends on which login searched before.
 */
using Newtonsoft.Json;
using Xunit;

namespace chemrps.Tests
{
    // registers search.sdf once: Q-1 phenol, Q-2 o-cresol, Q-3 naphthalene, Q-4 salicylic acid, Q-5 cyclohexane
    public class SearchData
    {
        /// <summary>
        /// xUnit creates this once before the first SearchTests test and shares it. The
        /// registration result is not checked, so a refused or failed load shows only as missing
        /// hits.
        /// </summary>
        public SearchData()
        {
            new chemrpslibrary().RegisterSDFile("search.sdf", "ID");
        }
    }

    public class SearchTests : IClassFixture<SearchData>
    {
        private readonly chemrpslibrary library = new chemrpslibrary();

        private static object Rule(string field, string type, string @operator, object value, string options = null)
        {
            // The field name goes in three times, as id, field and data.field, with data.root set
            // to compounds; options is left null unless a test passes it, as the ranking test
            // passes '1'.
            return new { id = field, field, type, input = "text", @operator, value, options, data = new { root = "compounds", field } };
        }

        private static string Query(bool setdomain, params object[] rules)
        {
            // valid is always sent as true. setdomain true asks that the search be limited to the
            // hits of the login's previous query.
            return JsonConvert.SerializeObject(new { condition = "AND", rules, valid = true, setdomain });
        }

        // the hits among the compounds of search.sdf, in the order given
        private List<string> Search(string data, chemrpslibrary.userinfo userinfo = null)
        {
            // Without a login the viewer's is used, so every default search shares the viewer's
            // previous result.
            var result = library.FastExecutequery(data, userinfo ?? RegistrationTests.Userinfo("viewer"));
            Assert.False(result.bError, result.errortext);
            return result.compounditems.Select(item => item.name).Where(name => name.StartsWith("Q-")).ToList();
        }

        [Fact]
        public void GetCompoundStructureinformation_gives_molfile_and_picture()
        {
            // q-1 finds Q-1, so case is ignored. The molfile ends with M  END and a LF.
            var result = library.GetCompoundStructureinformation("q-1", true, true, RegistrationTests.Userinfo("viewer"));
            Assert.False(result.bError, result.errortext);
            Assert.EndsWith("M  END\n", result.rdkitmolfile);
            Assert.Contains("<svg", result.picture);
            // An unknown ID gives an error result rather than empty fields.
            result = library.GetCompoundStructureinformation("q-9", true, false, RegistrationTests.Userinfo("viewer"));
            Assert.True(result.bError);
            Assert.Equal("Can not find parent associated with compound", result.errortext);
        }

        [Fact]
        public void RetrieveStructureinformationforcompoundidlist_ignores_the_case_of_the_IDs()
        {
            // Names come back as typed, q-1 still in lower case and in request order, while
            // formula and weight come from the stored records.
            var result = library.RetrieveStructureinformationforcompoundidlist(new List<string> { "q-1", "Q-5" }, RegistrationTests.Userinfo("viewer"));
            Assert.False(result.bError, result.errortext);
            Assert.Equal(new[] { "q-1:C6H6O:94.113", "Q-5:C6H12:84.162" },
                result.compounditemlist.Select(item => item.name + ":" + item.sumformula + ":" + item.molweight));
            Assert.All(result.compounditemlist, item => Assert.Contains("<svg", item.picture));
        }

        [Fact]
        public void FastExecutequery_finds_an_ID_given_in_lower_case()
        {
            Assert.Equal(new[] { "Q-3" }, Search(Query(false, Rule("compound_no", "string", "equal", "q-3"))));
        }

        [Fact]
        public void FastExecutequery_finds_the_IDs_of_a_list()
        {
            // An 'in' rule takes IDs separated by \n, each matched without regard to case.
            Assert.Equal(new[] { "Q-1", "Q-5" }, Search(Query(false, Rule("compound_no", "string", "in", "q-1\nQ-5"))));
        }

        [Fact]
        public void FastExecutequery_compares_numbers()
        {
            // With a threshold of 120, naphthalene at about 128 and salicylic acid at about 138
            // pass; phenol at 94, o-cresol at about 108 and cyclohexane at 84 do not.
            Assert.Equal(new[] { "Q-3", "Q-4" }, Search(Query(false, Rule("mw_avg", "double", "greater_or_equal", 120))));
        }

        [Fact]
        public void FastExecutequery_finds_registration_dates_between_two_dates()
        {
            // A window from yesterday to tomorrow covers the fixture's registrations made today; a
            // range in 2000 matches none.
            object dates = new[] { DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") };
            Assert.Equal(new[] { "Q-1", "Q-2", "Q-3", "Q-4", "Q-5" }, Search(Query(false, Rule("registration_time", "date", "between", dates))));
            dates = new[] { "2000-01-01", "2000-12-31" };
            Assert.Empty(Search(Query(false, Rule("registration_time", "date", "between", dates))));
        }

        [Fact]
        public void FastExecutequery_takes_structure_rules_together()
        {
            // Structure values are sent between | characters. The phenol pattern is contained in
            // phenol, o-cresol and salicylic acid.
            Assert.Equal(new[] { "Q-1", "Q-2", "Q-4" }, Search(Query(false, Rule("molecule", "molsearch", "contains", "|c1ccccc1O|"))));
            // Rules are ANDed: substructure plus exact o-cresol leaves only Q-2.
            Assert.Equal(new[] { "Q-2" }, Search(Query(false, Rule("molecule", "molsearch", "contains", "|c1ccccc1O|"),
                Rule("molecule", "molsearch", "equal", "|Cc1ccccc1O|"))));
            // a molfile whose title line holds a quote
            string molfile = "Q-1's structure" + File.ReadAllText("sdfiles/search.sdf").Split("M  END")[0] + "M  END";
            // The text is prefixed to the first line of search.sdf, and the first record is cut at
            // its M  END. Exact match must still find Q-1 despite the quote in the title.
            Assert.Equal(new[] { "Q-1" }, Search(Query(false, Rule("molecule", "molsearch", "equal", "|" + molfile + "|"))));
        }

        [Fact]
        public void FastExecutequery_ranks_by_similarity()
        {
            // With options '1' every compound comes back, ranked by likeness to phenol rather than
            // filtered. After a weight filter of 100, the remaining three keep that ranking.
            Assert.Equal(new[] { "Q-1", "Q-4", "Q-2", "Q-3", "Q-5" }, Search(Query(false, Rule("molecule", "molsearch", "equal", "|c1ccccc1O|", "1"))));
            // the similarity rule after another rule
            Assert.Equal(new[] { "Q-4", "Q-2", "Q-3" }, Search(Query(false, Rule("mw_avg", "double", "greater_or_equal", 100),
                Rule("molecule", "molsearch", "equal", "|c1ccccc1O|", "1"))));
        }

        [Fact]
        public void FastExecutequery_searches_within_the_previous_result()
        {
            // The first search stores three hits as the viewer's previous result. The second
            // searches only those, so Q-4 is left out although its weight is over 100.
            Search(Query(false, Rule("compound_no", "string", "in", "Q-1\nQ-2\nQ-3")));
            Assert.Equal(new[] { "Q-2", "Q-3" }, Search(Query(true, Rule("mw_avg", "double", "greater_or_equal", 100))));
        }

        [Fact]
        public void FastExecutequery_needs_a_previous_search_to_search_within()
        {
            // the loader's login never searches in these tests
            var result = library.FastExecutequery(Query(true, Rule("mw_avg", "double", "greater_or_equal", 100)), RegistrationTests.Userinfo("loader"));
            // Previous results are kept per login, so the loader, with none stored, gets this
            // error rather than a search over all compounds.
            Assert.True(result.bError);
            Assert.Equal("There is no former query that can be used to set the domain of your search", result.errortext);
        }
    }
}
