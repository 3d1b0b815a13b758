/*
 * Reads settings from the executing assembly's own configuration file, opens PostgreSQL
 * connections through Npgsql, and serves compound lookups, rule-based searches and SD file import.
 * Readers such as GetchemrpsDBConnectinfo supply a base connect string. Callers append a database
 * user and password to it, taken either from GetDBuser or from a userinfo. FastExecutequery turns
 * a query-builder JSON document into rows of a session temporary table and runs a stored search
 * for each rule. The SD file methods share one path: detect line endings, split the file into
 * records, pull out the molfile and the chosen ID field, then check for duplicates and insert.
 * Most results come back in small DTOs with a bError flag and message text instead of thrown
 * exceptions.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using Newtonsoft.Json;
using System.Reflection;
using Npgsql;
using System.Configuration;
using System.Linq;


namespace chemrps
{
    /// <summary>
    /// Has no fields, so calls share nothing in memory. What matters between calls lives in the
    /// configuration file and in the database, and each database method creates, opens and closes
    /// its own NpgsqlConnection. The nested classes are plain data holders that report failures
    /// through bError plus a text field rather than through exceptions.
    /// </summary>
    public class chemrpslibrary
    {
        /// <summary>
        /// Result of GetCompoundStructureinformation. rdkitmolfile is filled only when
        /// retrievemolfile is true and exactly one matching row has a non-null value; picture
        /// follows the same rule for retrievestructureimage.
        /// </summary>
        public class GetCompoundStructureinformationresult
        {
            public bool bError { get; set; }
            public string errortext { get; set; }
            public string originalmolfile { get; set; }
            public string rdkitmolfile { get; set; }
            public string picture { get; set; }
        }
        /// <summary>
        /// Row type shared by the lookup and query methods.
        /// RetrieveStructureinformationforcompoundidlist can fill all four properties from the
        /// database, while FastExecutequery sets name alone. molweight is nullable so that a NULL
        /// mw_avg stays null instead of reading as zero.
        /// </summary>
        public class compounditem
        {
            public string name { get; set; }
            public string picture { get; set; }
            public string sumformula { get; set; }
            public double? molweight { get; set; }
        }
        public class RetrieveStructureinformationforcompoundidlistinput
        {
            public List<string> compoundidlist { get; set; }
            public string userinitials { get; set; }
        }

        /// <summary>
        /// The constructor creates the list up front, so methods can add items without a null
        /// check, and a serialized result shows an empty array instead of null when nothing was
        /// found.
        /// </summary>
        public class RetrieveStructureinformationforcompoundidlistresult
        {
            public RetrieveStructureinformationforcompoundidlistresult()
            {
                compounditemlist = new List<compounditem>();
            }
            public bool bError { get; set; }
            public string errortext { get; set; }
            public List<compounditem> compounditemlist { get; set; }
        }

        /// <summary>
        /// Carries one SD file record through registration. The registration methods fill molfile
        /// and compoundname while parsing, then add image, formula, weight and messages after the
        /// database steps. serrormessages and swarningmessages are the message lists joined with
        /// newlines; they are assigned only when the matching list has entries, so they stay null
        /// otherwise.
        /// </summary>
        public class SDFilerecord
        {
            public SDFilerecord()
            {
                errormessages = new List<string>();
                warningmessages = new List<string>();
            }
            /// <summary>
            /// This is the Newtonsoft.Json attribute, the only JsonIgnore brought into scope by the
            /// using directives. It keeps the raw molfile text out of output written by Newtonsoft;
            /// System.Text.Json does not read Newtonsoft attributes.
            /// </summary>
            [JsonIgnore]
            public string molfile { get; set; }
            public string compoundname { get; set; }
            public string picture { get; set; }
            public string sumformula { get; set; }
            /// <summary>
            /// A plain double, so a record whose overview row has a NULL mw_avg keeps the default 0
            /// here.
            /// </summary>
            public double molweight { get; set; }
            public List<string> warningmessages { get; set; }
            public List<string> errormessages { get; set; }
            public string serrormessages { get; set; }
            public string swarningmessages { get; set; }
            /// <summary>
            /// Set only by RegisterSDFileBulkload, to the 1-based position of the record among the
            /// split pieces of the file. Pieces skipped as unusable still advance the count, so
            /// numbers can have gaps, e.g. 1, 2, 4.
            /// </summary>
            public int recordnumber { get; set; }
            public bool bregistrationwarning { get; set; }
            public bool bregistrationerror { get; set; }
        }
        /// <summary>
        /// Bundles the two arguments the SD file methods take. filename is combined with the
        /// SDFilepath setting, and compoundnamefieldname names the SD data field whose value
        /// becomes the compound ID.
        /// </summary>
        public class RegisterSDFileinput
        {
            public string filename { get; set; }
            public string compoundnamefieldname { get; set; }
        }
        /// <summary>
        /// Result of GetSDFileExternalfieldnames. numberofsdfilerecordsfound is the number of
        /// pieces the file splits into, and externalfieldnames lists the data field names of the
        /// first record only, in file order.
        /// </summary>
        public class GetSDFileExternalfieldnamesresult
        {
            public GetSDFileExternalfieldnamesresult()
            {
                externalfieldnames = new List<string>();
            }
            public bool bError { get; set; }
            public string errortext { get; set; }
            public int numberofsdfilerecordsfound { get; set; }
            public List<string> externalfieldnames { get; set; }
        }
        /// <summary>
        /// One labelled count in the validation summary. ValidateSDFile adds five of these in a
        /// fixed order: Valid, Incorrect, Empty molfile, Compound ID field not found and Empty
        /// compound ID.
        /// </summary>
        public class ValidateSDFileresultItem
        {
            public string context { get; set; }
            public int value { get; set; }
        }
        /// <summary>
        /// Per-record outcome from ValidateSDFile. sdfilerecordindex is the 1-based position in the
        /// file, and compoundid is set only when a non-empty ID was extracted. The s-prefixed
        /// strings are joined in the method's finally block, so they are empty strings rather than
        /// null when a list has no entries.
        /// </summary>
        public class SDFilerecordValidationresultItem
        {
            public SDFilerecordValidationresultItem()
            {
                errormessages = new List<string>();
                warningmessages = new List<string>();
            }
            public int sdfilerecordindex { get; set; }
            public string compoundid { get; set; }
            public List<string> errormessages { get; set; }
            public string serrormessages { get; set; }
            public List<string> warningmessages { get; set; }
            public string swarningmessages { get; set; }
        }
        /// <summary>
        /// bWarnings marks that at least one checked record failed a molfile or compound ID check.
        /// bError marks a whole-file failure, including the case where no record at all is
        /// registerable. numberofvalidatedsdfilerecords counts the records actually checked, capped
        /// by the maxrecords setting.
        /// </summary>
        public class ValidateSDFileresult
        {
            public ValidateSDFileresult()
            {
                items = new List<ValidateSDFileresultItem>();
                validationresultitems = new List<SDFilerecordValidationresultItem>();
            }
            public bool bError { get; set; }
            public string errortext { get; set; }
            public bool bWarnings { get; set; }
            public int numberofvalidatedsdfilerecords { get; set; }
            public int numberofregisterablesdfilerecords { get; set; }
            public List<ValidateSDFileresultItem> items { get; set; }
            public List<SDFilerecordValidationresultItem> validationresultitems { get; set; }
        }
        /// <summary>
        /// Labelled count for the registration summary. RegisterSDFile and
        /// RegisterSDFileDemoversion each add three: Registered, Registration warnings and
        /// Registration errors.
        /// </summary>
        public class RegisterSDFileresultItem
        {
            public string context { get; set; }
            public int value { get; set; }
        }

        /// <summary>
        /// Returned by RegisterSDFile and RegisterSDFileDemoversion. bError with fatalerrortext
        /// describes a failure that stopped the whole run, while registrationerrors and
        /// registrationwarnings collect lines for single records. The three numberof...records
        /// counters split processedsdfilerecords: each processed record lands in exactly one of
        /// them, according to its message lists.
        /// </summary>
        public class RegisterSDFileresult
        {
            public RegisterSDFileresult()
            {
                messages = new List<string>();
                registrationerrors = new List<string>();
                registrationwarnings = new List<string>();
                items = new List<RegisterSDFileresultItem>();
                processedsdfilerecords = new List<chemrpslibrary.SDFilerecord>();
            }
            public bool bError { get; set; }
            public string fatalerrortext { get; set; }
            public bool bRegistrationWarning { get; set; }
            public bool bRegistrationError { get; set; }
            public List<string> registrationerrors { get; set; }
            public string sregistrationerrors { get; set; }
            public List<string> registrationwarnings { get; set; }
            public string sregistrationwarnings { get; set; }
            public List<string> messages { get; set; }
            public string smessages { get; set; }
            public List<RegisterSDFileresultItem> items { get; set; }
            public int numberofprocessedsdfilerecords { get; set; }
            public int numberofregisteredrecordswithwarnings { get; set; }
            public int numberofrecordswitherrors { get; set; }
            public int numberofregisteredrecordswithoutproblems { get; set; }
            public List<chemrpslibrary.SDFilerecord> processedsdfilerecords { get; set; }
        }
        /// <summary>
        /// Returned by RegisterSDFileBulkload. It adds numberofvalidationerrors, for records
        /// blocked by a duplicate check, and numberofregisteredrecords, for successful inserts.
        /// Unlike RegisterSDFileresult it carries no summary items.
        /// </summary>
        public class RegisterSDFileBulkloadresult
        {
            public RegisterSDFileBulkloadresult()
            {
                messages = new List<string>();
                registrationerrors = new List<string>();
                registrationwarnings = new List<string>();
                processedsdfilerecords = new List<chemrpslibrary.SDFilerecord>();
            }
            public bool bError { get; set; }
            public string fatalerrortext { get; set; }
            public bool bRegistrationWarning { get; set; }
            public bool bRegistrationError { get; set; }
            public List<string> registrationerrors { get; set; }
            public string sregistrationerrors { get; set; }
            public List<string> registrationwarnings { get; set; }
            public string sregistrationwarnings { get; set; }
            public List<string> messages { get; set; }
            public string smessages { get; set; }
            public int numberofprocessedsdfilerecords { get; set; }
            public int numberofregisteredrecordswithwarnings { get; set; }
            public int numberofrecordswitherrors { get; set; }
            public int numberofregisteredrecordswithoutproblems { get; set; }
            public List<chemrpslibrary.SDFilerecord> processedsdfilerecords { get; set; }
            public int numberofvalidationerrors { get; set; }
            public int numberofregisteredrecords { get; set; }
        }
        /// <summary>
        /// Holds the compound names that FastExecutequery reads back from the session's temporary
        /// current list; only name is set on each item.
        /// </summary>
        public class FastExecutequeryresult
        {
            public FastExecutequeryresult()
            {
                compounditems = new List<chemrpslibrary.compounditem>();
            }
            public bool bError { get; set; }
            public string errortext { get; set; }
            public List<chemrpslibrary.compounditem> compounditems { get; set; }
        }
        public class navigationlistitem
        {
            public string name { get; set; }
        }

        public class Executequeryresult
        {
            public Executequeryresult()
            {
                compounditems = new List<chemrpslibrary.compounditem>();
            }
            public bool bError { get; set; }
            public string errortext { get; set; }
            public List<chemrpslibrary.compounditem> compounditems { get; set; }
            public bool bMaxhitlistsizeexceeded { get; set; }
        }
        public class Executequeryinput
        {
            public string data { get; set; }
            public bool retrievestructureimages { get; set; }
            public string userinitials { get; set; }
        }
        public class FastExecutequeryinput
        {
            public string data { get; set; }
            public string userinitials { get; set; }
        }

        /// <summary>
        /// One criterion of the query-builder JSON as Newtonsoft deserializes it. FastExecutequery
        /// reads data by position. The first entry's value is the root name handed to
        /// execute_search, and the second is the database field name. So it depends on the
        /// dictionary's enumeration order and needs at least two entries.
        /// </summary>
        public class rule
        {
            public string id { get; set; }
            public string field { get; set; }
            public string type { get; set; }
            public string input { get; set; }
            /// <summary>
            /// Verbatim identifier, because operator is a C# keyword. FastExecutequery overwrites
            /// it in place with the operator text written to the upload table.
            /// </summary>
            public string @operator { get; set; }
            public Dictionary<string, string> data { get; set; }
            /// <summary>
            /// Typed object because its JSON shape varies. It holds a string or a number for single
            /// values, and an array for a between-dates rule, which Newtonsoft delivers as a
            /// JArray.
            /// </summary>
            public object value { get; set; }
            public string tablename { get; set; }
            /// <summary>
            /// On a molsearch rule, a non-empty value switches FastExecutequery to similarity
            /// ordering. The value is later passed through int.Parse as the similarity type, so it
            /// must parse as an integer.
            /// </summary>
            public string options { get; set; }
        }

        /// <summary>
        /// Top-level query-builder document. FastExecutequery uses rules and setdomain; when
        /// setdomain is true, the search for each rule is restricted to the hits of the most recent
        /// query run.
        /// </summary>
        public class querybuilderObject
        {
            public querybuilderObject()
            {
                rules = new List<chemrpslibrary.rule>();
            }
            public string condition { get; set; }
            public List<chemrpslibrary.rule> rules { get; set; }
            public bool setdomain { get; set; }
            public bool valid { get; set; }
        }

        /// <summary>
        /// Once the authenticator connection is open, dbusername is set from a fixed prefix plus
        /// the initials, even if the password lookup then fails. dbpassword is null when the
        /// mapping table has no row for that user.
        /// </summary>
        public class getdbuserresult
        {
            public bool bError { get; set; }
            public string errortext { get; set; }
            public string dbusername { get; set; }
            public string dbpassword { get; set; }
        }
        /// <summary>
        /// Carries either the authenticator connect string or bError with errortext;
        /// GetBCFAuthenticatorDBConnectinfo never sets both in one call.
        /// </summary>
        public class getbcfauthenticatordbconnectinforesult
        {
            public bool bError { get; set; }
            public string errortext { get; set; }
            public string dbconnectstring { get; set; }
        }
        /// <summary>
        /// Database credentials for one user. The query methods append them to the base connect
        /// string as the User Id and Password pairs.
        /// </summary>
        public class userinfo
        {
            public string dbusername { get; set; }
            public string dbpassword { get; set; }
        }
        /// <summary>
        /// Carries either the user-database connect string or bError with errortext from
        /// GetchemrpsDBConnectinfo.
        /// </summary>
        public class getchemrpsuserdbconnectinforesult
        {
            public bool bError { get; set; }
            public string errortext { get; set; }
            public string dbconnectstring { get; set; }
        }
        /// <summary>
        /// Carries either the configured service URL prefix or bError with errortext from
        /// GetchemrpsserviceURLPrefixinfo.
        /// </summary>
        public class getchemrpsserviceurlprefixinforesult
        {
            public bool bError { get; set; }
            public string errortext { get; set; }
            public string chemrpsserviceurlprefix { get; set; }
        }

        /// <summary>
        /// Returns the value for key, or string.Empty when the key is absent or its value is empty.
        /// Callers therefore need only a string.IsNullOrEmpty check and never see null. Values come
        /// back untrimmed, which matters for exact comparisons such as maxrecords == "-1".
        /// </summary>
        private static string GetAppSetting(Configuration config, string key)
        {
            KeyValueConfigurationElement? element = config.AppSettings.Settings[key];
            if (element != null)
            {
                string? value = element.Value;
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns a fixed string without touching the configuration or the database, so it answers
        /// even when those are unavailable.
        /// </summary>
        public string Test()
        {
            return "ChemRPS ASP.NET Core 3.1 WEB API";
        }
        /// <summary>
        /// Returns the GetUserDBConnectinfo setting from the assembly's own config file. Success
        /// and failure share the single string return: on failure it holds a message such as
        /// "Problems reading config file" instead of a connect string.
        /// </summary>
        public string GetUserDBConnectinfo()
        {
            string result = string.Empty;
            try
            {
                // OpenExeConfiguration with the executing assembly's path opens that path plus
                // ".config", which is the library's own settings file beside the DLL rather than
                // the host's configuration. The same call is repeated in each method that needs a
                // setting.
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config != null)
                {
                    string? connectionstring = GetAppSetting(config, "GetUserDBConnectinfo");
                    if (string.IsNullOrEmpty(connectionstring))
                    {
                        result = "Problems reading config file";
                    }
                    else
                    {
                        result = connectionstring;
                    }
                }
                else
                {
                    result = "Problems finding config file";
                }
            }
            catch (Exception ex)
            {
                result = "Unhandeled exception in GetUserDBConnectinfo. Message: " + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Checks connectivity. It builds a connection from the GetUserDBConnectinfo setting plus a
        /// fixed user name and the DBConnectTestPassword setting, opens it, and reports the outcome
        /// as text. Connection failures get a separate message from config failures.
        /// </summary>
        public string DBConnectTest()
        {
            string result = string.Empty;
            NpgsqlConnection? pgsqlconnection = null;
            try
            {
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config != null)
                {
                    string? connectionstring = GetAppSetting(config, "GetUserDBConnectinfo");
                    if (string.IsNullOrEmpty(connectionstring))
                    {
                        result = "Problems reading config file";
                    }
                    else
                    {
                        try
                        {
                            // Credentials are appended to the base string as User Id and Password
                            // pairs; the same concatenation recurs wherever a user connection is
                            // opened in this class.
                            pgsqlconnection = new NpgsqlConnection(connectionstring + ";User Id = example$viewer; Password =" + GetAppSetting(config, "DBConnectTestPassword"));
                            pgsqlconnection.Open();
                            result = "Test successful";
                        }
                        catch (Exception ex)
                        {
                            result = "Unable to connect to database. Message: " + ex.Message;
                        }


                    }

                }
                else
                {
                    result = "Problems finding config file";
                }

            }
            catch (Exception ex)
            {
                result = "Unhandeled exception in DBConnectTest. Message: " + ex.Message;
            }
            finally {
                // Runs on every path once the connection object exists, including when Open threw.
                // ADO.NET allows Close on a connection that is not open.
                if(pgsqlconnection != null)
                {
                    pgsqlconnection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the GetBCFAuthenticatorDBConnectinfo setting, the connect string of the database
        /// that holds the user-to-password mappings used by GetDBuser. It is used as-is, with no
        /// credentials appended.
        /// </summary>
        public getbcfauthenticatordbconnectinforesult GetBCFAuthenticatorDBConnectinfo()
        {
            var result = new getbcfauthenticatordbconnectinforesult();
            string dbconnectstring = string.Empty;
            try
            {
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config != null)
                {
                    dbconnectstring = GetAppSetting(config, "GetBCFAuthenticatorDBConnectinfo");
                    if (string.IsNullOrEmpty(dbconnectstring))
                    {
                        result.bError = true;
                        result.errortext = "Problems getting GetBCFAuthenticatorDBConnectinfo";
                    }
                    else
                    {
                        result.dbconnectstring = dbconnectstring;
                    }
                }
                else
                {
                    result.bError = true;
                    result.errortext = "chemrps webapi config file not found";
                    return result;
                }


            }
            catch (Exception ex)
            {
                result.bError = true;
                result.errortext = "Exception in GetBCFAuthenticatorDBConnectinfo. Message : " + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Resolves initials to database credentials. The user name is a fixed prefix plus the
        /// initials, and the password comes from bcf_auth.user_mappings over the authenticator
        /// connection. The registration methods call this with the configured load user, then
        /// append the result to the user connect string. A failure to read the authenticator
        /// setting is passed through unchanged in errortext.
        /// </summary>
        public getdbuserresult GetDBuser(string userinitials)
        {
            var result = new getdbuserresult();
            NpgsqlConnection? pgsqlconnection = null;
            try
            {
                getbcfauthenticatordbconnectinforesult bcfauthenticatordbconnectinforesult = GetBCFAuthenticatorDBConnectinfo();
                if (bcfauthenticatordbconnectinforesult.bError)
                {
                    result.bError = true;
                    result.errortext = bcfauthenticatordbconnectinforesult.errortext;
                    return result;
                }
                pgsqlconnection = new NpgsqlConnection(bcfauthenticatordbconnectinforesult.dbconnectstring);
                pgsqlconnection.Open();
                // The initials are used exactly as given, without the upper-casing applied to
                // compound IDs elsewhere, so the mapping row must match them in case.
                string dbusername = "example$" + userinitials;
                result.dbusername = dbusername;
                NpgsqlCommand command = new NpgsqlCommand("select db_password from bcf_auth.user_mappings where db_user_name = @dbusername", pgsqlconnection);
                command.Parameters.AddWithValue("@dbusername", dbusername);
                // ExecuteScalar returns null when no row matches; that casts to a null password
                // without raising an error. A NULL column value arrives as DBNull instead, and
                // that cast throws and is reported through the catch.
                string dbpassword = (string)command.ExecuteScalar();
                result.dbpassword = dbpassword;

            }
            catch (Exception ex)
            {
                result.bError = true;
                result.errortext = "Exception in GetDBuser. Message: " + ex.Message;
            }
            finally
            {
                if (pgsqlconnection != null)
                {
                    pgsqlconnection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the same GetUserDBConnectinfo setting as GetUserDBConnectinfo, but wraps it in a
        /// result object with an error flag. This is the form the query methods use before
        /// appending user credentials.
        /// </summary>
        public getchemrpsuserdbconnectinforesult GetchemrpsDBConnectinfo()
        {
            var result = new getchemrpsuserdbconnectinforesult();
            string dbconnectstring = string.Empty;

            try
            {
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config != null)
                {
                    dbconnectstring = GetAppSetting(config, "GetUserDBConnectinfo");
                    if (string.IsNullOrEmpty(dbconnectstring))
                    {
                        result.bError = true;
                        result.errortext = "Problems getting GetchemrpsDBConnectinfo";
                    }
                    else
                    {
                        result.dbconnectstring = dbconnectstring;
                    }
                }
                else
                {
                    result.bError = true;
                    result.errortext = "chemrps webapi config file not found";
                    return result;
                }


            }
            catch (Exception ex)
            {
                result.bError = true;
                result.errortext = "Exception in GetchemrpsDBConnectinfo. Message : " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Reads the GetchemrpsserviceURLPrefixinfo setting and returns it unchanged in
        /// chemrpsserviceurlprefix, or sets bError with a message when it is missing or empty.
        /// </summary>
        public getchemrpsserviceurlprefixinforesult GetchemrpsserviceURLPrefixinfo()
        {
            var result = new getchemrpsserviceurlprefixinforesult();
            string URLprefix = string.Empty;
            try
            {
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config != null)
                {
                    URLprefix = GetAppSetting(config, "GetchemrpsserviceURLPrefixinfo");
                    if (string.IsNullOrEmpty(URLprefix))
                    {
                        result.bError = true;
                        result.errortext = "Problems getting GetchemrpsserviceURLPrefixinfo";
                    }
                    else
                    {
                        result.chemrpsserviceurlprefix = URLprefix;
                    }
                }
                else
                {
                    result.bError = true;
                    result.errortext = "chemrps webapi config file not found";
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.bError = true;
                result.errortext = "Exception in GetchemrpsserviceURLPrefixinfo. Message : " + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Looks up one compound by its upper-cased ID on a connection opened with the caller's
        /// credentials. The molfile lookup matches compound_no in one view and converts the stored
        /// molecule with rdkit.mol_to_ctab. The image lookup matches name in another view. The two
        /// lookups run independently, so a failure in the first does not stop the second.
        /// </summary>
        public GetCompoundStructureinformationresult GetCompoundStructureinformation(string query, Boolean retrievemolfile, Boolean retrievestructureimage, userinfo userinfo)
        {
            var result = new GetCompoundStructureinformationresult();
            NpgsqlConnection? pgsqlconnection = null;
            NpgsqlDataReader? pgsqlReader = null;
            string? dbconnectstring = string.Empty;
            try
            {
                getchemrpsuserdbconnectinforesult chemrpsdbconnectinforesult = GetchemrpsDBConnectinfo();
                if (chemrpsdbconnectinforesult.bError)
                {
                    result.bError = true;
                    result.errortext = chemrpsdbconnectinforesult.errortext;
                    return result;
                }
                dbconnectstring = chemrpsdbconnectinforesult.dbconnectstring;
                pgsqlconnection = new NpgsqlConnection(dbconnectstring + ";User Id = " + userinfo.dbusername + "; Password =" + userinfo.dbpassword);
                pgsqlconnection.Open();
                if (retrievemolfile)
                {
                    // The molecule is cast to text in SQL, so the reader yields a string that can
                    // be cast directly to a C# string.
                    NpgsqlCommand command = new NpgsqlCommand("select cast (rdkit.mol_to_ctab(molecule) as text) from bcf_reg_facade.v$qry$cmp_compounds where compound_no = @compoundname", pgsqlconnection);
                    // Compound IDs are matched upper-cased, e.g. "abc-1" looks up "ABC-1".
                    command.Parameters.AddWithValue("@compoundname", query.ToUpper());
                    pgsqlReader = command.ExecuteReader();
                    if (pgsqlReader.HasRows)
                    {
                        var dt = new DataTable();
                        dt.Load(pgsqlReader);
                        // More than one row is reported as an error rather than picking one.
                        // Because HasRows was true, the else branch always has a row at index
                        // zero.
                        if (dt.Rows.Count > 1)
                        {
                            result.bError = true;
                            result.errortext = "More than one parent found for compound";
                        }
                        else
                        {
                            DataRow row = dt.Rows[0];
                            if (row[0] == DBNull.Value)
                            {
                                result.bError = true;
                                result.errortext = "Empty molfile associated with compound";
                            }
                            else
                            {
                                string compoundmolfile = (string)row[0];
                                result.rdkitmolfile = compoundmolfile;
                            }
                        }
                    }
                    else
                    {
                        result.bError = true;
                        result.errortext = "Can not find parent associated with compound";
                    }
                    // The reader must be closed before the next command runs, because an Npgsql
                    // connection allows only one open reader at a time.
                    pgsqlReader.Close();
                }
                // When both flags are set and both lookups fail, errortext ends up with the image
                // message, since it overwrites the first one; bError stays true either way.
                if (retrievestructureimage)
                {
                    NpgsqlCommand command = new NpgsqlCommand("select svg_rendering from bcf_reg_web_facade.v$cmp_compounds where name = @compoundname", pgsqlconnection);
                    command.Parameters.AddWithValue("@compoundname", query.ToUpper());
                    pgsqlReader = command.ExecuteReader();
                    if (pgsqlReader.HasRows)
                    {
                        var dt = new DataTable();
                        dt.Load(pgsqlReader);
                        if (dt.Rows.Count > 1)
                        {
                            result.bError = true;
                            result.errortext = "More than one parent found for compound";
                        }
                        else
                        {
                            DataRow row = dt.Rows[0];
                            if (row[0] == DBNull.Value)
                            {
                                result.bError = true;
                                result.errortext = "Empty structure image associated with compound";
                            }
                            else
                            {
                                string pic = (string)row[0];
                                result.picture = pic;
                            }
                        }
                    }
                    else
                    {
                        result.bError = true;
                        result.errortext = "Can not find parent associated with compound";
                    }
                    pgsqlReader.Close();
                }

            }
            catch (Exception ex)
            {
                result.bError = true;
                result.errortext = "Exception in GetCompoundStructureinformation. Message : " + ex.Message;
            }
            finally
            {
                if (pgsqlconnection != null)
                {
                    pgsqlconnection.Close();
                }
            }
            return result;
        }


        /// <summary>
        /// Runs a query-builder search and returns the hit names. It looks up the compounds query
        /// item id and resets the upload step. For each rule it inserts one criterion row,
        /// reinitialises the current list, optionally seeds it with the latest run's hits, and
        /// calls execute_search. Afterwards it reads pg_temp.tmp$current_list, ordered by
        /// similarity when a molsearch rule carried options. All steps share one open connection,
        /// which is required because pg_temp tables belong to the session that uses them.
        /// </summary>
        public FastExecutequeryresult FastExecutequery(string data, userinfo userinfo)
        {
            var result = new FastExecutequeryresult();
            NpgsqlConnection? pgsqlconnection = null;
            NpgsqlCommand? pgsqlcommand = null;
            NpgsqlDataReader? pgsqlReader = null;
            string query = string.Empty;
            try
            {
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config == null)
                {
                    result.bError = true;
                    result.errortext = "Problems finding config file";
                    return result;
                }
                // Newtonsoft maps the JSON onto querybuilderObject. Malformed JSON or a null
                // document throws and ends up in errortext through the outer catch. With an empty
                // rules list the loop is skipped, and only the final read of the current list
                // runs.
                querybuilderObject querybuilderobject = JsonConvert.DeserializeObject<querybuilderObject>(data);
                getchemrpsuserdbconnectinforesult chemrpsdbconnectinforesult = GetchemrpsDBConnectinfo();
                if (chemrpsdbconnectinforesult.bError)
                {
                    result.bError = true;
                    result.errortext = chemrpsdbconnectinforesult.errortext;
                    return result;
                }
                string dbconnectstring = chemrpsdbconnectinforesult.dbconnectstring;
                pgsqlconnection = new NpgsqlConnection(dbconnectstring + ";User Id = " + userinfo.dbusername + "; Password =" + userinfo.dbpassword);
                pgsqlconnection.Open();
                // The first row's item_id identifies the compounds query fields. No row at all
                // gives null and the explicit error below. The int cast needs an integer column,
                // and a NULL value arrives as DBNull and throws instead.
                query = "select item_id from bcf_reg_facade.get_query_fields('compounds');";
                pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                object? scalar = pgsqlcommand.ExecuteScalar();
                if (scalar == null)
                {
                    result.bError = true;
                    result.errortext = "Problems finding queryfield id";
                    return result;
                }
                int itemid = (int)scalar;
                // Runs once before the loop starts inserting criterion rows into the session's
                // temporary schema; its result is discarded.
                query = "select bcf_reg_facade.init_query_fields_upload();";
                pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                pgsqlcommand.ExecuteScalar();
                // criteriankt is the 1-based item number written as the first column of each
                // criterion row. similarityitemno remembers which row holds the similarity
                // structure, and similaritytype remembers its type. If several molsearch rules
                // carry options, the last one wins.
                int criteriankt = 1;
                bool IsSimilaritysearch = false;
                string similaritytype = "1";
                int similarityitemno = 1;
                foreach (rule item in querybuilderobject.rules)
                {
                    // ElementAt relies on the dictionary's enumeration order. With fewer than two
                    // entries it throws, and the whole query fails through the outer catch.
                    string rootname = item.data.ElementAt(0).Value;
                    string dbfieldvalue = item.data.ElementAt(1).Value;
                    query = "insert into pg_temp.tmp$query_fields_uploaded values (";
                    // Translates query-builder operator names into the text stored with each
                    // criterion, e.g. "not_equal" becomes "<>" and "in" becomes "in list".
                    // Matching ignores case, but a name not listed keeps its original text and
                    // case. The branches below compare against the translated values, such as "in
                    // list" and "between".
                    switch (item.@operator.ToLower())
                    {
                        case "equal":
                            item.@operator = "=";
                            break;
                        case "not_equal":
                            item.@operator = "<>";
                            break;
                        case "in":
                            item.@operator = "in list";
                            break;
                        case "contains":
                            item.@operator = "contains";
                            break;
                        case "not_contains":
                            item.@operator = "contains not";
                            break;
                        case "less_or_equal":
                            item.@operator = "<=";
                            break;
                        case "greater_or_equal":
                            item.@operator = ">=";
                            break;
                        case "between":
                            item.@operator = "between";
                            break;
                        case "like":
                            item.@operator = "like";
                            break;
                        case "not like":
                            item.@operator = "not like";
                            break;
                    }
                    // Each insert writes item number, query item id, field, operator and a flag
                    // column, then puts the value in the position that matches its type. Text goes
                    // sixth, a number seventh, and dates eighth and ninth. The flag is '1' for a
                    // similarity structure and '' otherwise; the between-dates branch writes null
                    // there.
                    if (item.type.Equals("molsearch"))
                    {
                        string value = (string)item.value;
                        // Trim('|') removes pipe characters only at the ends, e.g. "|xyz|" becomes
                        // "xyz"; pipes inside the text stay.
                        string fixedvalue = value.Trim('|');
                        // Without options the row is a plain structure criterion. With options the
                        // row is flagged '1', and its item number is kept for the similarity
                        // ordering at the end.
                        if (string.IsNullOrEmpty(item.options))
                        {
                            query += criteriankt.ToString() + ",@bcfregnovalue,@dbfieldvalue,@ruleoperator,''" + ",@rulevalue,null,null,null);";
                        }
                        else
                        {
                            IsSimilaritysearch = true;
                            similaritytype = item.options;
                            similarityitemno = criteriankt;
                            query += criteriankt.ToString() + ",@bcfregnovalue,@dbfieldvalue,@ruleoperator,'1'" + ",@rulevalue,null,null,null);";
                        }
                        pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                        pgsqlcommand.Parameters.AddWithValue("@bcfregnovalue", itemid);
                        pgsqlcommand.Parameters.AddWithValue("@dbfieldvalue", dbfieldvalue);
                        pgsqlcommand.Parameters.AddWithValue("@ruleoperator", item.@operator);
                        pgsqlcommand.Parameters.AddWithValue("@rulevalue", fixedvalue);

                    }
                    else if (item.type.Equals("string"))
                    {
                        // Each line of the value becomes a quoted item joined by " || Chr(10) ||
                        // ". For example, "A\nB" gives " 'A' || Chr(10) || 'B'", and that whole
                        // text is bound as the value parameter. A single line gives " 'A'".
                        if (item.@operator.Equals("in list"))
                        {
                            string operand = " ";
                            // The split is on '\n' only, so in a list with CR-LF endings every
                            // item but the last keeps its trailing '\r'.
                            string[] molecules = item.value.ToString().Split('\n');
                            for (int j = 0; j < molecules.Length; j++)
                            {
                                if (j < molecules.Length - 1)
                                {
                                    operand += "'" + molecules[j] + "'" + " || Chr(10) || ";
                                }
                                else
                                {
                                    operand += "'" + molecules[j] + "'";
                                }
                            }
                            query += criteriankt.ToString() + ",@bcfregnovalue,@dbfieldvalue,@ruleoperator,''" + ",@finalqueryinlistvalue" + ",null,null,null);";
                            pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                            pgsqlcommand.Parameters.AddWithValue("@bcfregnovalue", itemid);
                            pgsqlcommand.Parameters.AddWithValue("@dbfieldvalue", dbfieldvalue);
                            pgsqlcommand.Parameters.AddWithValue("@ruleoperator", item.@operator);
                            pgsqlcommand.Parameters.AddWithValue("@finalqueryinlistvalue", operand);
                        }
                        else
                        {
                            // AddWithValue binds item.value with a type inferred from its runtime
                            // type, so a JSON number in a string rule is bound as a number rather
                            // than as text.
                            query += criteriankt.ToString() + ",@bcfregnovalue,@dbfieldvalue,@ruleoperator,''" + ",@rulevalue,null,null,null);";
                            pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                            pgsqlcommand.Parameters.AddWithValue("@bcfregnovalue", itemid);
                            pgsqlcommand.Parameters.AddWithValue("@dbfieldvalue", dbfieldvalue);
                            pgsqlcommand.Parameters.AddWithValue("@ruleoperator", item.@operator);
                            pgsqlcommand.Parameters.AddWithValue("@rulevalue", item.value);
                        }
                    }
                    else if (item.type.Equals("double"))
                    {
                        // A JSON number reaches item.value as long or double, depending on whether
                        // it has a fraction, and Npgsql binds it with the matching numeric type.
                        query += criteriankt.ToString() + ",@bcfregnovalue,@dbfieldvalue,@ruleoperator,''" + ",null,@rulevalue,null,null);";
                        pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                        pgsqlcommand.Parameters.AddWithValue("@bcfregnovalue", itemid);
                        pgsqlcommand.Parameters.AddWithValue("@dbfieldvalue", dbfieldvalue);
                        pgsqlcommand.Parameters.AddWithValue("@ruleoperator", item.@operator);
                        pgsqlcommand.Parameters.AddWithValue("@rulevalue", item.value);
                    }
                    else if (item.type.Equals("date"))
                    {
                        if (item.@operator.Equals("between"))
                        {
                            // Because the property is typed object, the pair usually arrives as a
                            // JArray; any other value is cast to object[], which throws for
                            // anything that is not one. At least two elements are needed. Both
                            // dates go through DateTime.Parse under the server's current culture,
                            // so the order of day and month follows that culture.
                            object[] valuearray = item.value is Newtonsoft.Json.Linq.JArray valuejarray ? valuejarray.ToObject<object[]>() : (object[])item.value;
                            object startdate = valuearray[0];
                            object enddate = valuearray[1];
                            query += criteriankt.ToString() + ",@bcfregnovalue,@dbfieldvalue,@ruleoperator,null" + ",null,null,@startdate,@enddate);";
                            pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                            pgsqlcommand.Parameters.AddWithValue("@bcfregnovalue", itemid);
                            pgsqlcommand.Parameters.AddWithValue("@dbfieldvalue", dbfieldvalue);
                            pgsqlcommand.Parameters.AddWithValue("@ruleoperator", item.@operator);
                            pgsqlcommand.Parameters.AddWithValue("@startdate", DateTime.Parse(startdate.ToString()));
                            pgsqlcommand.Parameters.AddWithValue("@enddate", DateTime.Parse(enddate.ToString()));
                        }
                        else
                        {
                            // A single date goes to the eighth position; the ninth column is not
                            // listed and takes its default.
                            query += criteriankt.ToString() + ",@bcfregnovalue,@dbfieldvalue,@ruleoperator,''" + ",null,null,@rulevalue);";
                            pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                            pgsqlcommand.Parameters.AddWithValue("@bcfregnovalue", itemid);
                            pgsqlcommand.Parameters.AddWithValue("@dbfieldvalue", dbfieldvalue);
                            pgsqlcommand.Parameters.AddWithValue("@ruleoperator", item.@operator);
                            pgsqlcommand.Parameters.AddWithValue("@rulevalue", DateTime.Parse(item.value.ToString()));
                        }
                    }
                    // Executes the insert prepared by whichever type branch matched.
                    pgsqlcommand.ExecuteNonQuery();
                    // init_current_list runs before every search. The reader is closed straight
                    // away, because nothing is read from it and the connection must be free for
                    // the next command.
                    NpgsqlCommand pgsqlcommand2 = new NpgsqlCommand("bcf_reg_facade.init_current_list", pgsqlconnection);
                    pgsqlcommand2.CommandType = CommandType.StoredProcedure;
                    pgsqlReader = pgsqlcommand2.ExecuteReader();
                    pgsqlReader.Close();
                    // With setdomain, the latest query run becomes the domain. Its number is read,
                    // its hit count must be non-zero, and its semicolon-separated search_results
                    // are split into rows of the current list. execute_search then runs with
                    // within_current_list set to true. Any failed check returns an error without
                    // searching. This happens inside the loop, so each rule repeats it.
                    if (querybuilderobject.setdomain)
                    {
                        query = "SELECT * FROM bcf_reg_facade.v$latest_query_run";
                        pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                        scalar = pgsqlcommand.ExecuteScalar();
                        if (scalar == null)
                        {
                            result.bError = true;
                            result.errortext = "There is no former query that can be used to set the domain of your search";
                            return result;
                        }
                        // The first column of the first row is taken as the run number; the int
                        // casts need integer columns.
                        int latestsearchno = (int)scalar;
                        query = "select \"Hit count\" from bcf_reg_facade.v$query_runs where \"No\" = @listno";
                        pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                        pgsqlcommand.Parameters.AddWithValue("@listno", latestsearchno);
                        object? count = pgsqlcommand.ExecuteScalar();
                        if (count == null)
                        {
                            result.bError = true;
                            result.errortext = "No result count information associated with last executed search";
                            return result;
                        }
                        if ((int)count == 0)
                        {
                            result.bError = true;
                            result.errortext = "The last executed search did return no hits and can therefore not be used as domain list.";
                            return result;
                        }
                        // regexp_split_to_table turns a search_results value such as "A;B;C" into
                        // three rows, A, B and C, which are inserted into the current list.
                        pgsqlcommand = new NpgsqlCommand("insert into pg_temp.tmp$current_list select * from regexp_split_to_table((select search_results from bcf_reg_facade.v$query_runs where\"No\" = @listno), ';')", pgsqlconnection);
                        pgsqlcommand.Parameters.AddWithValue("@listno", latestsearchno);
                        pgsqlcommand.ExecuteNonQuery();
                        pgsqlcommand2 = new NpgsqlCommand("bcf_reg_facade.execute_search", pgsqlconnection);
                        pgsqlcommand2.CommandType = CommandType.StoredProcedure;
                        // execute_search is called as a stored function with named parameters:
                        // a_root_name, taken from the rule's first data entry, and
                        // within_current_list.
                        NpgsqlParameter param = pgsqlcommand2.CreateParameter();
                        param.ParameterName = "a_root_name";
                        param.DbType = DbType.String;
                        param.Value = rootname;
                        pgsqlcommand2.Parameters.Add(param);
                        param = pgsqlcommand.CreateParameter();
                        param.ParameterName = "within_current_list";
                        param.DbType = DbType.Boolean;
                        param.Value = true;
                        pgsqlcommand2.Parameters.Add(param);
                    }
                    else
                    {
                        // Without setdomain the search is not restricted to a previous list.
                        pgsqlcommand2 = new NpgsqlCommand("bcf_reg_facade.execute_search", pgsqlconnection);
                        pgsqlcommand2.CommandType = CommandType.StoredProcedure;
                        NpgsqlParameter param = pgsqlcommand2.CreateParameter();
                        param.ParameterName = "a_root_name";
                        param.DbType = DbType.String;
                        param.Value = rootname;
                        pgsqlcommand2.Parameters.Add(param);
                        param = pgsqlcommand.CreateParameter();
                        param.ParameterName = "within_current_list";
                        param.DbType = DbType.Boolean;
                        param.Value = false;
                        pgsqlcommand2.Parameters.Add(param);
                    }
                    // The search result is not read here. The reader is closed so the loop can go
                    // on, and the hits are read later from the current list.
                    pgsqlReader = pgsqlcommand2.ExecuteReader();
                    pgsqlReader.Close();
                    // Advances only after a rule has been fully processed, which keeps item
                    // numbers consecutive.
                    criteriankt++;

                }
                // Checks for any hits first. An empty list returns an empty compounditems with
                // bError false.
                query = "select * from pg_temp.tmp$current_list order by id;";
                pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                pgsqlReader = pgsqlcommand.ExecuteReader();
                if (pgsqlReader.HasRows)
                {
                    pgsqlReader.Close();
                    if (IsSimilaritysearch)
                    {
                        // similarityitemno is an int, so it is spliced into the SQL as digits.
                        // current_list_by_similarity receives the stored criteria text of that row
                        // and the parsed type. Without a similarity rule, the plain current-list
                        // query set above runs again.
                        query = "select * from bcf_reg_facade.current_list_by_similarity((select criteria_text from pg_temp.tmp$query_fields_uploaded where item_no = " + similarityitemno + "),@similaritytype);";
                    }
                    pgsqlcommand = new NpgsqlCommand(query, pgsqlconnection);
                    // int.Parse runs on every path, using the default "1" when no similarity rule
                    // was seen. A non-numeric options value throws and is reported through the
                    // catch.
                    pgsqlcommand.Parameters.AddWithValue("@similaritytype", int.Parse(similaritytype));
                    pgsqlReader = pgsqlcommand.ExecuteReader();
                    if (pgsqlReader.HasRows)
                    {
                        var dt = new DataTable();
                        dt.Load(pgsqlReader);
                        foreach (DataRow row in dt.Rows)
                        {
                            var compounditem = new compounditem();
                            // The first column must be text; each row yields one item with only
                            // name set.
                            compounditem.name = (string)row[0];
                            result.compounditems.Add(compounditem);
                        }
                    }
                    pgsqlReader.Close();
                }
                else
                {
                    pgsqlReader.Close();
                }
            }
            catch (Exception ex)
            {
                result.bError = true;
                result.errortext = "Exception in FastExecutequery. Message: " + ex.Message;
            }
            finally
            {
                if (pgsqlconnection != null)
                {
                    pgsqlconnection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up image, average molecular weight and formula for each ID in turn, on one
        /// connection. IDs without a row add nothing, so the list can be shorter than the input. An
        /// ID that matches several rows adds one item per row. An exception stops the loop, and the
        /// items already collected stay in the list alongside bError.
        /// </summary>
        public RetrieveStructureinformationforcompoundidlistresult RetrieveStructureinformationforcompoundidlist(List<string> compoundidlist, userinfo userinfo)
        {
            var result = new RetrieveStructureinformationforcompoundidlistresult();
            NpgsqlConnection? pgsqlconnection = null;
            try
            {
                getchemrpsuserdbconnectinforesult chemrpsdbconnectinforesult = GetchemrpsDBConnectinfo();
                if (chemrpsdbconnectinforesult.bError)
                {
                    result.bError = true;
                    result.errortext = chemrpsdbconnectinforesult.errortext;
                    return result;
                }
                string dbconnectstring = chemrpsdbconnectinforesult.dbconnectstring;
                pgsqlconnection = new NpgsqlConnection(dbconnectstring + ";User Id = " + userinfo.dbusername + "; Password =" + userinfo.dbpassword);
                pgsqlconnection.Open();

                foreach (string compoundname in compoundidlist)
                {
                    NpgsqlCommand command = new NpgsqlCommand("select svg_rendering,mw_avg,sum_formula from bcf_reg_web_facade.v$cmp_compounds where name = @compoundname", pgsqlconnection);
                    // The lookup uses the upper-cased ID, but the item keeps the caller's
                    // spelling; e.g. "abc" is looked up as "ABC" and returned as "abc".
                    command.Parameters.AddWithValue("@compoundname", compoundname.ToUpper());
                    NpgsqlDataReader pgsqlReader = command.ExecuteReader();
                    if (pgsqlReader.HasRows)
                    {
                        var dt = new DataTable();
                        dt.Load(pgsqlReader);
                        foreach (DataRow row in dt.Rows)
                        {
                            var compounditem = new compounditem();
                            compounditem.name = compoundname;
                            if (row[0] != DBNull.Value)
                            {
                                compounditem.picture = (string)row[0];
                            }
                            if (row[1] != DBNull.Value)
                            {
                                // The cast needs mw_avg to come back as a double. DBNull columns
                                // are skipped, which leaves the property null.
                                compounditem.molweight = (double)row[1];
                            }
                            if (row[2] != DBNull.Value)
                            {
                                compounditem.sumformula = (string)row[2];
                            }
                            result.compounditemlist.Add(compounditem);
                        }
                    }
                    // Closed before the next ID's command, because the connection allows only one
                    // open reader.
                    pgsqlReader.Close();
                }
            }
            catch (Exception ex)
            {
                result.bError = true;
                result.errortext = "Exception in RetrieveStructureinformationforcompoundidlist. Message : " + ex.Message;
            }
            finally
            {
                if (pgsqlconnection != null)
                {
                    pgsqlconnection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the data field names of the first record of an SD file in the SDFilepath folder,
        /// as candidates for the compound ID field. It reads the first line to detect CR-LF endings
        /// and then reads the whole file again. It splits the text into records on the $$$$
        /// delimiter and scans only the first piece for lines starting with '&gt;'. The same
        /// read-and-split sequence opens ValidateSDFile and the three registration methods.
        /// </summary>
        public GetSDFileExternalfieldnamesresult GetSDFileExternalfieldnames(string filename)
        {
            var result = new GetSDFileExternalfieldnamesresult();
            StreamReader? sdfilestreamreader = null;
            Regex regSDFilesplitter;
            bool? isWindows = null;
            try
            {
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config == null)
                {
                    result.bError = true;
                    result.errortext = "Problems finding config file";
                }
                else
                {
                    string? sdfilepath = GetAppSetting(config, "SDFilepath");
                    if (string.IsNullOrEmpty(sdfilepath))
                    {
                        result.bError = true;
                        result.errortext = "Problems finding SDFilepath";
                    }
                    else
                    {
                        string fullfilepath = Path.Combine(sdfilepath, filename);
                        sdfilestreamreader = new StreamReader(fullfilepath);
                        var firstline = new StringBuilder();
                        // Reads one character at a time up to and including the first '\n', so a
                        // two-character "\r\n" ending stays visible. A file with no newline at all
                        // ends the loop at end of stream and is treated as LF.
                        while (!sdfilestreamreader.EndOfStream)
                        {
                            int current_char = sdfilestreamreader.Read();
                            firstline.Append((char)current_char);
                            if (current_char == '\n')
                            {
                                break;
                            }
                        }

                        // Only the first line decides the ending, so the whole file is split with
                        // the pattern chosen here.
                        if (firstline.ToString().EndsWith("\r\n"))
                        {
                            isWindows = true;
                        }
                        else
                        {
                            isWindows = false;
                        }
                        sdfilestreamreader.Close();
                        if (isWindows == null)
                        {
                            result.bError = true;
                            result.errortext = "Not supported sdfile source operating system";
                        }
                        else
                        {
                            sdfilestreamreader = new StreamReader(fullfilepath);
                            // TrimEnd strips the trailing newline, so the final "$$$$" has no
                            // whitespace after it and the splitter does not match it. It stays at
                            // the end of the last piece instead of producing an empty trailing
                            // record.
                            string filecontents = sdfilestreamreader.ReadToEnd().TrimEnd();
                            if ((bool)isWindows)
                            {
                                // In a CR-LF file the delimiter line ends in "\r\n", so two
                                // whitespace characters are consumed; an LF file needs only one.
                                // For example, "A...$$$$\r\nB..." splits into "A..." and "B...",
                                // with no leading "\n" on the second piece.
                                regSDFilesplitter = new Regex(@"\$\$\$\$\s\s", RegexOptions.None);
                            }
                            else
                            {
                                regSDFilesplitter = new Regex(@"\$\$\$\$\s", RegexOptions.None);
                            }
                            sdfilestreamreader.Close();
                            string[] sdfilerecords = regSDFilesplitter.Split(filecontents);
                            if (sdfilerecords == null || sdfilerecords.Length == 0)
                            {
                                result.numberofsdfilerecordsfound = 0;
                                result.bError = true;
                                result.errortext = "Problems processing sdfile";
                            }
                            else
                            {
                                // Counts the split pieces, including empty ones produced by
                                // consecutive delimiters. A file without any delimiter counts as
                                // one record.
                                result.numberofsdfilerecordsfound = sdfilerecords.Length;
                                // Only the first record is scanned, so field names that appear
                                // only in later records are not listed.
                                var firstrecordreader = new StringReader(sdfilerecords[0]);
                                string? line;
                                while ((line = firstrecordreader.ReadLine()) != null)
                                {
                                    if (line.StartsWith('>'))
                                    {
                                        // Takes the text between the first '<' and the next '>' on
                                        // the header line; e.g. ">  <ID>  (1)" yields "ID". The
                                        // splitter variable is reused here because the split is
                                        // already done.
                                        regSDFilesplitter = new Regex(@"<(.*?)>", RegexOptions.None);
                                        Match m = regSDFilesplitter.Match(line);
                                        if (m.Success)
                                        {
                                            string compoundnamefieldname = m.Value.Replace("<", string.Empty).Replace(">", string.Empty);
                                            result.externalfieldnames.Add(compoundnamefieldname.Trim());
                                        }

                                    }
                                }
                                firstrecordreader.Close();
                                // A first record with no '>' lines is an error, although
                                // numberofsdfilerecordsfound has already been set.
                                if (result.externalfieldnames.Count == 0)
                                {
                                    result.bError = true;
                                    result.errortext = "No suitable compound ID field name found";
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                result.bError = true;
                result.errortext = "Exception in GetSDFileExternalfieldnames. Message : " + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// A dry run of the registration parsing that contacts no database. Each record up to the
        /// maxrecords limit is split into molfile and data block, and its compound ID is taken from
        /// the named field. The outcome is recorded per record and tallied into five counters. The
        /// summary items and joined messages are built in finally, so they exist on every return,
        /// including early config errors, when all counts are zero.
        /// </summary>
        public ValidateSDFileresult ValidateSDFile(string filename, string compoundnamefieldname)
        {
            var result = new ValidateSDFileresult();
            StreamReader? sdfilestreamreader = null;
            Regex regSDFilesplitter;
            bool? isWindows = null;
            // Tallies for the summary items. Each checked record increments at most one of them;
            // empty records and per-record exceptions increment none.
            int numberofsdfilerecordsfound = 0;
            int numberofmolfileerrors = 0;
            int numberofemptymolfileerrors = 0;
            int numberofCompoundIDFieldErrors = 0;
            int numberofemptyCompoundIDerrors = 0;
            int numberofregisterablesdfilerecords = 0;
            try
            {
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config == null)
                {
                    result.bError = true;
                    result.errortext = "Problems finding config file";
                    return result;
                }
                if (string.IsNullOrEmpty(compoundnamefieldname))
                {
                    result.bError = true;
                    result.errortext = "Empty compound ID field name";
                    return result;
                }
                string? sdfilepath = GetAppSetting(config, "SDFilepath");
                if (string.IsNullOrEmpty(sdfilepath))
                {
                    result.bError = true;
                    result.errortext = "Problems finding SDFilepath";
                    return result;
                }
                // "-1" means no limit. Any other value goes through int.Parse inside the inner
                // try, so a non-numeric setting is reported as "Problems reading input sdfile". A
                // value of 0 checks nothing and ends with the empty-list error.
                string? maxrecords = GetAppSetting(config, "maxrecords");
                if (string.IsNullOrEmpty(maxrecords))
                {
                    result.bError = true;
                    result.errortext = "Problems finding maxrecords";
                    return result;
                }
                int maxnumberofrecordstoreturn;
                // Exceptions from file access and splitting land in the inner catch with a
                // file-reading message; the outer catch sees only failures from the configuration
                // phase.
                try
                {
                    string fullfilepath = Path.Combine(sdfilepath, filename);
                    sdfilestreamreader = new StreamReader(fullfilepath);
                    var firstline = new StringBuilder();
                    while (!sdfilestreamreader.EndOfStream)
                    {
                        int current_char = sdfilestreamreader.Read();
                        firstline.Append((char)current_char);
                        if (current_char == '\n')
                        {
                            break;
                        }
                    }

                    if (firstline.ToString().EndsWith("\r\n"))
                    {
                        isWindows = true;
                    }
                    else
                    {
                        isWindows = false;
                    }

                    sdfilestreamreader.Close();
                    if (isWindows == null)
                    {
                        result.bError = true;
                        result.errortext = "Not supported sdfile source operating system";
                        return result;
                    }

                    sdfilestreamreader = new StreamReader(fullfilepath);
                    // Same two-pass read as GetSDFileExternalfieldnames. The first StreamReader
                    // only detects the line ending and is closed before a second one reads the
                    // whole file.
                    string filecontents = sdfilestreamreader.ReadToEnd().TrimEnd();
                    if ((bool)isWindows)
                    {
                        regSDFilesplitter = new Regex(@"\$\$\$\$\s\s", RegexOptions.None);
                    }
                    else
                    {
                        regSDFilesplitter = new Regex(@"\$\$\$\$\s", RegexOptions.None);
                    }
                    sdfilestreamreader.Close();

                    // split the data where records start
                    string[] sdfilerecords = regSDFilesplitter.Split(filecontents);
                    if (sdfilerecords == null || sdfilerecords.Length == 0)
                    {
                        result.bError = true;
                        result.errortext = "Problems processing sdfile";
                        return result;
                    }
                    else
                    {
                        numberofsdfilerecordsfound = sdfilerecords.Length;
                        // Compared as raw text, so "-1 " with a trailing space misses this branch.
                        // It then parses to -1, and no record passes the kt check.
                        if (maxrecords == "-1")
                        {
                            maxnumberofrecordstoreturn = numberofsdfilerecordsfound;
                        }
                        else
                        {
                            maxnumberofrecordstoreturn = int.Parse(maxrecords);
                        }
                        var registerablesdfilerecordlist = new List<SDFilerecord>();
                        int kt = 1;
                        foreach (string sdfilerecord in sdfilerecords)
                        {
                            // Records past the limit are skipped entirely and produce no
                            // validation item, but they are still counted in
                            // numberofsdfilerecordsfound. kt advances for every piece, so indexes
                            // match positions in the file.
                            if (kt <= maxnumberofrecordstoreturn)
                            {
                                var sdfilerecordvalidationresultitem = new SDFilerecordValidationresultItem();
                                sdfilerecordvalidationresultitem.sdfilerecordindex = kt;
                                try
                                {
                                    // An empty piece comes from two delimiters in a row, or from a
                                    // delimiter at the very start of the file. It gets a message
                                    // but touches no counter and leaves bWarnings unchanged.
                                    if (!string.IsNullOrEmpty(sdfilerecord))
                                    {
                                        // The pattern needs at least two whitespace characters
                                        // between M and END, so "M  END" splits but "M END" does
                                        // not. Exactly two parts are required: the connection
                                        // table before the first match and the data block after
                                        // it. A second M  END line in the record gives three
                                        // parts, and the record counts as Incorrect.
                                        string[] data = Regex.Split(sdfilerecord, @"M\s+\s+END");
                                        if (data == null || data.Length != 2)
                                        {
                                            result.bWarnings = true;
                                            numberofmolfileerrors++;
                                            sdfilerecordvalidationresultitem.errormessages.Add("Incorrect SDFile record");
                                        }
                                        else
                                        {
                                            string molfile = data[0];
                                            // data[0] is empty only when the record begins with
                                            // the terminator itself.
                                            if (string.IsNullOrEmpty(molfile))
                                            {
                                                result.bWarnings = true;
                                                numberofemptymolfileerrors++;
                                                sdfilerecordvalidationresultitem.errormessages.Add("Empty molfile found");
                                            }
                                            else
                                            {
                                                // Split removed the terminator, so it is added back
                                                // in a normalized two-space form; e.g. "M   END"
                                                // with three spaces comes back as "M  END".
                                                molfile += "M  END";
                                                string properties = data[1];
                                                // The field name is spliced into the pattern as
                                                // regular-expression text. The header '>' and
                                                // '<name>' must share a line, because '.' does not
                                                // match '\n'. The two repeated lines are the rest of
                                                // the header line and then the value line; for ">
                                                // <ID>\nA1\n" the first is "\n" and the second is
                                                // "A1\n".
                                                var regSDFilepropertyname = new Regex(@">(.*?)<" + compoundnamefieldname + ">((.*\n){2})");
                                                Match mProperty = regSDFilepropertyname.Match(properties);
                                                if (mProperty.Success)
                                                {
                                                    // Groups holds the whole match plus three groups, so
                                                    // the last index is the inner repeated group, whose
                                                    // value is its final capture: the value line. Trim
                                                    // also removes a trailing '\r' left by CR-LF files,
                                                    // giving "A1".
                                                    int count = mProperty.Groups.Count;
                                                    string compoundname = mProperty.Groups[count - 1].Value.Trim();
                                                    // A header followed by a blank line yields an empty
                                                    // ID and this error.
                                                    if (string.IsNullOrEmpty(compoundname))
                                                    {
                                                        result.bWarnings = true;
                                                        numberofemptyCompoundIDerrors++;
                                                        sdfilerecordvalidationresultitem.errormessages.Add("Empty compound ID");
                                                    }
                                                    else
                                                    {
                                                        sdfilerecordvalidationresultitem.compoundid = compoundname;
                                                        var registerablesdfilerecord = new SDFilerecord();
                                                        registerablesdfilerecord.molfile = molfile;
                                                        registerablesdfilerecord.compoundname = compoundname;
                                                        registerablesdfilerecordlist.Add(registerablesdfilerecord);
                                                        numberofregisterablesdfilerecords++;
                                                    }
                                                }
                                                else
                                                {
                                                    result.bWarnings = true;
                                                    numberofCompoundIDFieldErrors++;
                                                    sdfilerecordvalidationresultitem.errormessages.Add("Compound ID field not found");
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        sdfilerecordvalidationresultitem.errormessages.Add("Empty SDfile record found");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Catching here keeps the loop going with the next record; the
                                    // message stays with this record's item.
                                    sdfilerecordvalidationresultitem.errormessages.Add("Exception processing SDfile record. Message : " + ex.Message);
                                }
                                finally
                                {
                                    // Runs for each checked record, so validationresultitems holds
                                    // one item per record within the limit, in file order, and
                                    // numberofvalidatedsdfilerecords equals its count.
                                    result.validationresultitems.Add(sdfilerecordvalidationresultitem);
                                    result.numberofvalidatedsdfilerecords++;
                                }
                            }
                            kt++;
                        }
                        // This list count equals the numberofregisterablesdfilerecords counter
                        // that feeds the Valid summary item.
                        result.numberofregisterablesdfilerecords = registerablesdfilerecordlist.Count;
                        // Zero registerable records turns the run into an error, while the
                        // per-record results are still returned.
                        if (registerablesdfilerecordlist.Count == 0)
                        {
                            result.bError = true;
                            result.errortext = "List of registerable compounds empty";
                        }
                    }

                }
                catch (Exception ex)
                {
                    result.bError = true;
                    result.errortext = "Problems reading input sdfile. Message: " + ex.Message;
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.bError = true;
                result.errortext = "Exception in RegisterSDFile. Message : " + ex.Message;
            }
            finally
            {
                // string.Join over an empty list gives "", so items without messages end up with
                // empty strings rather than null.
                foreach (SDFilerecordValidationresultItem item in result.validationresultitems)
                {
                    string detailerrormessages = string.Join("\n", item.errormessages.ToArray());
                    item.serrormessages = detailerrormessages;
                    string detailwarningmessages = string.Join("\n", item.warningmessages.ToArray());
                    item.swarningmessages = detailwarningmessages;
                }
                // Five items in a fixed order. Their values come from the local counters, which
                // are zero when the method returned before reading the file.
                var summaryitem = new ValidateSDFileresultItem();
                summaryitem.context = "Valid";
                summaryitem.value = numberofregisterablesdfilerecords;
                result.items.Add(summaryitem);
                summaryitem = new ValidateSDFileresultItem();
                summaryitem.context = "Incorrect";
                summaryitem.value = numberofmolfileerrors;
                result.items.Add(summaryitem);
                summaryitem = new ValidateSDFileresultItem();
                summaryitem.context = "Empty molfile";
                summaryitem.value = numberofemptymolfileerrors;
                result.items.Add(summaryitem);
                summaryitem = new ValidateSDFileresultItem();
                summaryitem.context = "Compound ID field not found";
                summaryitem.value = numberofCompoundIDFieldErrors;
                result.items.Add(summaryitem);
                summaryitem = new ValidateSDFileresultItem();
                summaryitem.context = "Empty compound ID";
                summaryitem.value = numberofemptyCompoundIDerrors;
                result.items.Add(summaryitem);
            }
            return result;
        }
        /// <summary>
        /// Registers an SD file record by record, using the configured load user. Parsing matches
        /// ValidateSDFile, except that records failing a check are dropped silently. For each kept
        /// record it checks for structure and ID duplicates and renames a duplicate ID with a
        /// numeric suffix. It then inserts the compound, unless the structure is a duplicate and
        /// AllowDuplicatestructureregistration is false; such a record only gets a warning.
        /// Inserted records then get image, weight and formula from the overview view.
        /// </summary>
        public RegisterSDFileresult RegisterSDFileDemoversion(string filename, string compoundnamefieldname)
        {
            var result = new RegisterSDFileresult();
            string dbconnectstring = string.Empty;
            StreamReader? sdfilestreamreader = null;
            Regex regSDFilesplitter;
            bool? isWindows = null;

            // numberofsdfilerecordswitherrors feeds the Registration errors item and counts only
            // insert or overview-read failures; numberofSDfilerecordsRegistered feeds the
            // Registered item.
            int numberofsdfilerecordswitherrors = 0;
            int numberofsdfilerecordswithDuplicateProblems = 0;
            int numberofSDfilerecordsRegistered = 0;
            int numberofSDfilerecordswithDuplicateStructures = 0;
            string loaduser = string.Empty;

            try
            {
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config == null)
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding config file";
                    return result;
                }
                if (string.IsNullOrEmpty(compoundnamefieldname))
                {
                    result.bError = true;
                    result.fatalerrortext = "Empty compound ID field name";
                    return result;
                }
                dbconnectstring = GetAppSetting(config, "GetUserDBConnectinfo");
                if (string.IsNullOrEmpty(dbconnectstring))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding DBConnectinfo";
                    return result;
                }
                string? sdfilepath = GetAppSetting(config, "SDFilepath");
                if (string.IsNullOrEmpty(sdfilepath))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding SDFilepath";
                    return result;
                }
                // The setting holds the initials passed to GetDBuser, which turns them into the
                // database user and password used for the inserts.
                loaduser = GetAppSetting(config, "RegisterSDFileBulkloadChemRPSUsername");
                if (string.IsNullOrEmpty(loaduser))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding RegisterSDFileBulkloadChemRPSUsername";
                    return result;
                }
                string? allowduplicatestructres = GetAppSetting(config, "AllowDuplicatestructureregistration");
                if (string.IsNullOrEmpty(allowduplicatestructres))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding AllowDuplicatestructureregistration";
                    return result;
                }
                // bool.Parse accepts "true" or "false" in any case. Any other text throws, and the
                // outer catch reports it as an exception in this method.
                bool IsAllowDuplicatestructureregistration = bool.Parse(allowduplicatestructres);
                string? maxrecords = GetAppSetting(config, "maxrecords");
                if (string.IsNullOrEmpty(maxrecords))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding maxrecords";
                    return result;
                }
                int maxnumberofrecordstoreturn;
                try
                {
                    string fullfilepath = Path.Combine(sdfilepath, filename);
                    sdfilestreamreader = new StreamReader(fullfilepath);
                    var firstline = new StringBuilder();
                    while (!sdfilestreamreader.EndOfStream)
                    {
                        int current_char = sdfilestreamreader.Read();
                        firstline.Append((char)current_char);
                        if (current_char == '\n')
                        {
                            break;
                        }
                    }
                    if (firstline.ToString().EndsWith("\r\n"))
                    {
                        isWindows = true;
                    }
                    else
                    {
                        isWindows = false;
                    }
                    sdfilestreamreader.Close();
                    if (isWindows == null)
                    {
                        result.bError = true;
                        result.fatalerrortext = "Not supported sdfile source operating system";
                        return result;
                    }

                    sdfilestreamreader = new StreamReader(fullfilepath);
                    // Same ending detection and split as GetSDFileExternalfieldnames, including
                    // the final $$$$ staying attached to the last piece.
                    string filecontents = sdfilestreamreader.ReadToEnd().TrimEnd();
                    if ((bool)isWindows)
                    {
                        regSDFilesplitter = new Regex(@"\$\$\$\$\s\s", RegexOptions.None);
                    }
                    else
                    {
                        regSDFilesplitter = new Regex(@"\$\$\$\$\s", RegexOptions.None);
                    }
                    sdfilestreamreader.Close();
                    string[] sdfilerecords = regSDFilesplitter.Split(filecontents);
                    if (sdfilerecords == null || sdfilerecords.Length == 0)
                    {
                        result.bError = true;
                        result.fatalerrortext = "Problems processing sdfile";
                        return result;
                    }
                    else
                    {
                        // messages is a running log; the finally block joins it into smessages.
                        result.messages.Add("Found " + sdfilerecords.Length.ToString() + " sdfile records");
                        if (maxrecords == "-1")
                        {
                            maxnumberofrecordstoreturn = sdfilerecords.Length;
                        }
                        else
                        {
                            maxnumberofrecordstoreturn = int.Parse(maxrecords);
                        }
                        int kt = 1;
                        var registerablesdfilerecordlist = new List<SDFilerecord>();
                        foreach (string sdfilerecord in sdfilerecords)
                        {
                            if (kt <= maxnumberofrecordstoreturn)
                            {
                                // Records that are empty, do not split into two parts, have an
                                // empty molfile or lack a non-empty ID are skipped without any
                                // message. They appear in neither the counts nor
                                // processedsdfilerecords.
                                if (!string.IsNullOrEmpty(sdfilerecord))
                                {
                                    string[] sdfilerecordparts = Regex.Split(sdfilerecord, @"M\s+\s+END");
                                    if (sdfilerecordparts != null && sdfilerecordparts.Length == 2)
                                    {
                                        result.messages.Add("Processing sdfile record " + kt.ToString());
                                        string molfile = sdfilerecordparts[0];
                                        if (!string.IsNullOrEmpty(molfile))
                                        {
                                            molfile += "M  END";
                                            string properties = sdfilerecordparts[1];
                                            var regSDFilepropertyname = new Regex(@">(.*?)<" + compoundnamefieldname + ">((.*\n){2})");
                                            Match mProperty = regSDFilepropertyname.Match(properties);
                                            if (mProperty.Success)
                                            {
                                                int count = mProperty.Groups.Count;
                                                string compoundname = mProperty.Groups[count - 1].Value.Trim();
                                                if (!string.IsNullOrEmpty(compoundname))
                                                {
                                                    result.messages.Add("Compound ID " + compoundname);
                                                    var registerablesdfilerecord = new SDFilerecord();
                                                    registerablesdfilerecord.molfile = molfile;
                                                    registerablesdfilerecord.compoundname = compoundname;
                                                    registerablesdfilerecordlist.Add(registerablesdfilerecord);
                                                    result.messages.Add("Added processable SDFile record to list of registerable compounds");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            kt++;
                        }
                        if (registerablesdfilerecordlist.Count == 0)
                        {
                            result.bError = true;
                            result.fatalerrortext = "List of registerable compounds empty";
                            return result;
                        }
                        else
                        {
                            result.messages.Add("Found " + registerablesdfilerecordlist.Count + " registerable compounds");
                            // Counts parsed records before any database check, so it can exceed
                            // the number actually inserted.
                            result.numberofprocessedsdfilerecords = registerablesdfilerecordlist.Count;
                            NpgsqlConnection? pgsqlconnection = null;
                            NpgsqlCommand? pgsqlcommand = null;
                            NpgsqlDataReader? pgsqlReader = null;
                            // The load user's credentials are fetched once. A failure here aborts
                            // the run before any record is touched.
                            getdbuserresult getloaduserresult = GetDBuser(loaduser);
                            if (getloaduserresult.bError)
                            {
                                result.bError = true;
                                result.fatalerrortext = getloaduserresult.errortext;
                                return result;
                            }
                            // The connection object is built once, then opened and closed for each
                            // record. Npgsql pools connections by default, so reopening does not
                            // start a new physical connection each time.
                            pgsqlconnection = new NpgsqlConnection(dbconnectstring + ";User Id = " + getloaduserresult.dbusername + "; Password =" + getloaduserresult.dbpassword);
                            int kt2 = 1;
                            foreach (SDFilerecord sdfilerecord in registerablesdfilerecordlist)
                            {
                                try
                                {
                                    bool IsDuplicateStructureFound = false;
                                    // Opening inside the per-record try means a connection failure
                                    // is recorded against this record, and the loop moves on to
                                    // the next one.
                                    pgsqlconnection.Open();
                                    // A null second argument excludes no compound from the
                                    // duplicate search. Only the presence of rows matters; loading
                                    // them into a DataTable drains the reader.
                                    pgsqlcommand = new NpgsqlCommand("select compound_name,duplicate_reason from bcf_reg_web_facade.get_structure_duplicates (@molfile,@compound_id_to_exclude)", pgsqlconnection);
                                    pgsqlcommand.Parameters.AddWithValue("@molfile", sdfilerecord.molfile);
                                    pgsqlcommand.Parameters.AddWithValue("@compound_id_to_exclude", DBNull.Value);
                                    pgsqlReader = pgsqlcommand.ExecuteReader();
                                    string reason = string.Empty;
                                    if (pgsqlReader.HasRows)
                                    { //rows means duplicate structures exist
                                        IsDuplicateStructureFound = true;
                                        var dt = new DataTable();
                                        dt.Load(pgsqlReader);
                                        numberofsdfilerecordswithDuplicateProblems++;
                                        numberofSDfilerecordswithDuplicateStructures++;
                                        result.bRegistrationWarning = true;
                                        result.registrationwarnings.Add("Warning registering record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure found");
                                        IsDuplicateStructureFound = true;
                                        sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure found");
                                        // A fresh GUID makes each duplicate_reason text unique:
                                        // "Duplicate structure " followed by the 36-character GUID
                                        // string. It reaches the database only if the record is
                                        // inserted.
                                        Guid uid = Guid.NewGuid();
                                        reason = "Duplicate structure " + uid.ToString();

                                    }
                                    pgsqlReader.Close();
                                    //check duplicate compound IDs
                                    pgsqlcommand = new NpgsqlCommand("select count(name) from bcf_reg_web_facade.v$cmp_compounds where name=@name or name like @namepattern", pgsqlconnection);
                                    // Counts the exact ID plus IDs that continue with an
                                    // underscore. The backslash makes LIKE treat '_' literally
                                    // rather than as a one-character wildcard. For "ABC", rows
                                    // ABC, ABC_2 and ABC_X match, but ABCD does not.
                                    pgsqlcommand.Parameters.AddWithValue("@name", sdfilerecord.compoundname.ToUpper());
                                    pgsqlcommand.Parameters.AddWithValue("@namepattern", sdfilerecord.compoundname.ToUpper() + "\\_%");
                                    // count() returns bigint, which Npgsql hands back as long.
                                    long count = (long)pgsqlcommand.ExecuteScalar();
                                    if (count > 0)
                                    {
                                        numberofSDfilerecordswithDuplicateStructures++;
                                        result.bRegistrationWarning = true;
                                        result.registrationwarnings.Add("Warning registering record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate compound ID found.");
                                        sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate compound ID found.");
                                        // The new ID is the trimmed original plus "_" and count+1.
                                        // With ABC and ABC_2 existing, count is 2 and the record
                                        // becomes ABC_3. Existing IDs are compared upper-cased,
                                        // but the new ID keeps the record's own case.
                                        string uniquecompoundname = sdfilerecord.compoundname.Trim() + "_" + (count + 1).ToString();
                                        sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Change compound ID to " + uniquecompoundname + " to make ID unique");
                                        sdfilerecord.compoundname = uniquecompoundname;
                                    }
                                    // In this method a duplicate structure that may not be
                                    // registered adds only a warning. The record is therefore
                                    // grouped with the warnings, although nothing is inserted.
                                    if (IsDuplicateStructureFound && !IsAllowDuplicatestructureregistration)
                                    {
                                        sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure can not be registered");
                                    }
                                    else
                                    {
                                        // The column and value lists are built with trailing
                                        // commas that TrimEnd(',') removes. Without a reason the
                                        // text becomes "insert into
                                        // bcf_reg_web_facade.v$compounds_edit (molfile,name)
                                        // values( @molfile,@compoundname ) returning id;".
                                        pgsqlcommand.CommandText = "insert into bcf_reg_web_facade.v$compounds_edit (";
                                        pgsqlcommand.CommandText += "molfile,";
                                        pgsqlcommand.CommandText += "name,";
                                        if (!string.IsNullOrEmpty(reason))
                                        {
                                            pgsqlcommand.CommandText += "duplicate_reason,";
                                        }
                                        pgsqlcommand.CommandText = pgsqlcommand.CommandText.TrimEnd(',');
                                        pgsqlcommand.CommandText += ") values( ";
                                        pgsqlcommand.CommandText += "@molfile,";
                                        // The inserted molfile is TrimEnd-ed, while the duplicate
                                        // check above used the untrimmed text.
                                        pgsqlcommand.Parameters.AddWithValue("@molfile", sdfilerecord.molfile.TrimEnd());
                                        pgsqlcommand.CommandText += "@compoundname,";
                                        pgsqlcommand.Parameters.AddWithValue("@compoundname", sdfilerecord.compoundname.Trim());
                                        if (!string.IsNullOrEmpty(reason))
                                        {
                                            pgsqlcommand.CommandText += "@duplicate_reason,";
                                            pgsqlcommand.Parameters.AddWithValue("@duplicate_reason", reason);
                                        }
                                        pgsqlcommand.CommandText = pgsqlcommand.CommandText.TrimEnd(',');
                                        pgsqlcommand.CommandText += " ) returning id;";
                                        try
                                        {
                                            var scalar = pgsqlcommand.ExecuteScalar(); //scalar this returns Id of newly inserted compound
                                            result.messages.Add("Compound registered successfully. Compound ID " + scalar);
                                            // The returned id drives a second read, from the
                                            // overview view, to fetch what the database derived
                                            // for the new compound.
                                            pgsqlcommand = new NpgsqlCommand("select svg_rendering,mw_avg,sum_formula from bcf_reg_web_facade.v$cmp_overview where id=@id", pgsqlconnection);
                                            pgsqlcommand.Parameters.AddWithValue("@id", scalar);
                                            pgsqlReader = pgsqlcommand.ExecuteReader();
                                            if (pgsqlReader.HasRows)
                                            {
                                                var dt = new DataTable();
                                                dt.Load(pgsqlReader);
                                                DataRow row = dt.Rows[0];
                                                // svg_rendering is cast directly, while mw_avg and
                                                // sum_formula are checked for DBNull first.
                                                string pic = (string)row[0];
                                                if (string.IsNullOrEmpty(pic))
                                                {
                                                    sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Empty corresponding structure image found.");
                                                }
                                                else
                                                {
                                                    sdfilerecord.picture = pic;
                                                }
                                                if (row[1] != DBNull.Value)
                                                {
                                                    sdfilerecord.molweight = (double)row[1];
                                                }
                                                if (row[2] != DBNull.Value)
                                                {
                                                    sdfilerecord.sumformula = (string)row[2];
                                                }
                                            }
                                            else
                                            {
                                                sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: No corresponding structure image found.");
                                            }
                                            pgsqlReader.Close();
                                            // Counted only after the overview read completes. An
                                            // exception in the insert or in the read goes to the
                                            // catch below as a registration error.
                                            numberofSDfilerecordsRegistered++;
                                        }
                                        catch (Exception ex)
                                        {
                                            result.bRegistrationError = true;
                                            numberofsdfilerecordswitherrors++;
                                            result.registrationerrors.Add("Error registering record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: " + ex.Message);
                                            sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: " + ex.Message);
                                        }
                                        finally
                                        {
                                            // Closes after each insert attempt. The outer finally
                                            // closes again, which ADO.NET allows without error.
                                            pgsqlconnection.Close();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failures before the insert, such as Open or a duplicate
                                    // query failing, are recorded on the record only. They reach
                                    // neither registrationerrors nor the Registration errors item,
                                    // but the record still counts in numberofrecordswitherrors.
                                    sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: " + ex.Message);
                                }
                                finally
                                {
                                    if (pgsqlconnection != null)
                                    {
                                        pgsqlconnection.Close();
                                    }
                                }
                                // The joined strings are assigned only for non-empty lists, so
                                // here they stay null otherwise, unlike in ValidateSDFile.
                                if (sdfilerecord.errormessages.Count > 0)
                                {
                                    string detailerrormessages = string.Join("\n", sdfilerecord.errormessages.ToArray());
                                    sdfilerecord.serrormessages = detailerrormessages;
                                }
                                if (sdfilerecord.warningmessages.Count > 0)
                                {
                                    string detailwarningmessages = string.Join("\n", sdfilerecord.warningmessages.ToArray());
                                    sdfilerecord.swarningmessages = detailwarningmessages;
                                }
                                result.processedsdfilerecords.Add(sdfilerecord);
                                // For example, a record with only a duplicate-structure warning
                                // counts as with warnings, and one with any error message counts
                                // as with errors, whatever warnings it also has.
                                if (sdfilerecord.warningmessages.Count > 0 && sdfilerecord.errormessages.Count == 0)
                                {
                                    result.numberofregisteredrecordswithwarnings++;
                                }
                                else
                                {
                                    if (sdfilerecord.errormessages.Count > 0)
                                    {
                                        result.numberofrecordswitherrors++;
                                    }
                                    else
                                    {
                                        result.numberofregisteredrecordswithoutproblems++;
                                    }
                                }
                                kt2++;

                            }

                        }


                    }

                }
                catch (Exception ex)
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems reading input sdfile. Message: " + ex.Message;
                    return result;
                }

            }
            catch (Exception ex)
            {
                result.bError = true;
                result.fatalerrortext = "Exception in RegisterSDFileDemoversion. Message : " + ex.Message;
            }
            finally
            {
                // Three summary items in a fixed order, built on every exit path. "Registration
                // warnings" takes the result's counter; the other two take local counters.
                var summaryitem = new RegisterSDFileresultItem();
                summaryitem.context = "Registered";
                summaryitem.value = numberofSDfilerecordsRegistered;
                result.items.Add(summaryitem);
                summaryitem = new RegisterSDFileresultItem();
                summaryitem.context = "Registration warnings";
                summaryitem.value = result.numberofregisteredrecordswithwarnings;
                result.items.Add(summaryitem);
                summaryitem = new RegisterSDFileresultItem();
                summaryitem.context = "Registration errors";
                summaryitem.value = numberofsdfilerecordswitherrors;
                result.items.Add(summaryitem);
                // Each joined string is filled only when its matching flag is set.
                if (result.bRegistrationError)
                {
                    string registrationerrors = string.Join("\n", result.registrationerrors.ToArray());
                    result.sregistrationerrors = registrationerrors;
                }
                if (result.bRegistrationWarning)
                {
                    string registrationwarnings = string.Join("\n", result.registrationwarnings.ToArray());
                    result.sregistrationwarnings = registrationwarnings;
                }
                string messages = string.Join("\n", result.messages.ToArray());
                result.smessages = messages;

            }
            return result;
        }
        /// <summary>
        /// Registers an SD file like RegisterSDFileDemoversion, but more strictly. A duplicate ID
        /// is an error and blocks the insert instead of being renamed. A duplicate structure is an
        /// error when AllowDuplicatestructureregistration is false. When duplicates are allowed, a
        /// duplicate structure is inserted with a warning and a GUID-based duplicate_reason.
        /// </summary>
        public RegisterSDFileresult RegisterSDFile(string filename, string compoundnamefieldname)
        {
            var result = new RegisterSDFileresult();
            string dbconnectstring = string.Empty;
            StreamReader? sdfilestreamreader = null;
            Regex regSDFilesplitter;
            bool? isWindows = null;

            int numberofsdfilerecordswitherrors = 0;
            int numberofsdfilerecordswithDuplicateProblems = 0;
            int numberofSDfilerecordsRegistered = 0;
            int numberofSDfilerecordswithDuplicateStructures = 0;
            string loaduser = string.Empty;

            try
            {
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config == null)
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding config file";
                    return result;
                }
                if (string.IsNullOrEmpty(compoundnamefieldname))
                {
                    result.bError = true;
                    result.fatalerrortext = "Empty compound ID field name";
                    return result;
                }
                dbconnectstring = GetAppSetting(config, "GetUserDBConnectinfo");
                if (string.IsNullOrEmpty(dbconnectstring))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding DBConnectinfo";
                    return result;
                }
                string? sdfilepath = GetAppSetting(config, "SDFilepath");
                if (string.IsNullOrEmpty(sdfilepath))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding SDFilepath";
                    return result;
                }
                loaduser = GetAppSetting(config, "RegisterSDFileBulkloadChemRPSUsername");
                if (string.IsNullOrEmpty(loaduser))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding RegisterSDFileBulkloadChemRPSUsername";
                    return result;
                }
                string? allowduplicatestructres = GetAppSetting(config, "AllowDuplicatestructureregistration");
                if (string.IsNullOrEmpty(allowduplicatestructres))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding AllowDuplicatestructureregistration";
                    return result;
                }
                bool IsAllowDuplicatestructureregistration = bool.Parse(allowduplicatestructres);
                string? maxrecords = GetAppSetting(config, "maxrecords");
                if (string.IsNullOrEmpty(maxrecords))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding maxrecords";
                    return result;
                }
                int maxnumberofrecordstoreturn;
                try
                {
                    // Same limit rule as ValidateSDFile applies below: "-1" for no limit,
                    // otherwise int.Parse. Records past the limit are never parsed.
                    string fullfilepath = Path.Combine(sdfilepath, filename);
                    sdfilestreamreader = new StreamReader(fullfilepath);
                    var firstline = new StringBuilder();
                    while (!sdfilestreamreader.EndOfStream)
                    {
                        int current_char = sdfilestreamreader.Read();
                        firstline.Append((char)current_char);
                        if (current_char == '\n')
                        {
                            break;
                        }
                    }
                    if (firstline.ToString().EndsWith("\r\n"))
                    {
                        isWindows = true;
                    }
                    else
                    {
                        isWindows = false;
                    }
                    sdfilestreamreader.Close();
                    if (isWindows == null)
                    {
                        result.bError = true;
                        result.fatalerrortext = "Not supported sdfile source operating system";
                        return result;
                    }

                    sdfilestreamreader = new StreamReader(fullfilepath);
                    // Same two-pass read and split as the other SD file methods.
                    string filecontents = sdfilestreamreader.ReadToEnd().TrimEnd();
                    if ((bool)isWindows)
                    {
                        regSDFilesplitter = new Regex(@"\$\$\$\$\s\s", RegexOptions.None);
                    }
                    else
                    {
                        regSDFilesplitter = new Regex(@"\$\$\$\$\s", RegexOptions.None);
                    }
                    sdfilestreamreader.Close();
                    string[] sdfilerecords = regSDFilesplitter.Split(filecontents);
                    if (sdfilerecords == null || sdfilerecords.Length == 0)
                    {
                        result.bError = true;
                        result.fatalerrortext = "Problems processing sdfile";
                        return result;
                    }
                    else
                    {
                        result.messages.Add("Found " + sdfilerecords.Length.ToString() + " sdfile records");
                        if (maxrecords == "-1")
                        {
                            maxnumberofrecordstoreturn = sdfilerecords.Length;
                        }
                        else
                        {
                            maxnumberofrecordstoreturn = int.Parse(maxrecords);
                        }
                        int kt = 1;
                        var registerablesdfilerecordlist = new List<SDFilerecord>();
                        foreach (string sdfilerecord in sdfilerecords)
                        {
                            if (kt <= maxnumberofrecordstoreturn)
                            {
                                if (!string.IsNullOrEmpty(sdfilerecord))
                                {
                                    string[] sdfilerecordparts = Regex.Split(sdfilerecord, @"M\s+\s+END");
                                    if (sdfilerecordparts != null && sdfilerecordparts.Length == 2)
                                    {
                                        result.messages.Add("Processing sdfile record " + kt.ToString());
                                        string molfile = sdfilerecordparts[0];
                                        if (!string.IsNullOrEmpty(molfile))
                                        {
                                            molfile += "M  END";
                                            string properties = sdfilerecordparts[1];
                                            // The ID extraction is the same as in ValidateSDFile:
                                            // the value line after the named field's header,
                                            // trimmed.
                                            var regSDFilepropertyname = new Regex(@">(.*?)<" + compoundnamefieldname + ">((.*\n){2})");
                                            Match mProperty = regSDFilepropertyname.Match(properties);
                                            if (mProperty.Success)
                                            {
                                                int count = mProperty.Groups.Count;
                                                string compoundname = mProperty.Groups[count - 1].Value.Trim();
                                                if (!string.IsNullOrEmpty(compoundname))
                                                {
                                                    result.messages.Add("Compound ID " + compoundname);
                                                    var registerablesdfilerecord = new SDFilerecord();
                                                    registerablesdfilerecord.molfile = molfile;
                                                    registerablesdfilerecord.compoundname = compoundname;
                                                    registerablesdfilerecordlist.Add(registerablesdfilerecord);
                                                    result.messages.Add("Added processable SDFile record to list of registerable compounds");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            kt++;
                        }
                        if (registerablesdfilerecordlist.Count == 0)
                        {
                            result.bError = true;
                            result.fatalerrortext = "List of registerable compounds empty";
                            return result;
                        }
                        else
                        {
                            result.messages.Add("Found " + registerablesdfilerecordlist.Count + " registerable compounds");
                            result.numberofprocessedsdfilerecords = registerablesdfilerecordlist.Count;
                            NpgsqlConnection? pgsqlconnection = null;
                            NpgsqlCommand? pgsqlcommand = null;
                            NpgsqlDataReader? pgsqlReader = null;
                            getdbuserresult getloaduserresult = GetDBuser(loaduser);
                            if (getloaduserresult.bError)
                            {
                                result.bError = true;
                                result.fatalerrortext = getloaduserresult.errortext;
                                return result;
                            }
                            // Built once from the load user's credentials and reopened for each
                            // record, as in RegisterSDFileDemoversion.
                            pgsqlconnection = new NpgsqlConnection(dbconnectstring + ";User Id = " + getloaduserresult.dbusername + "; Password =" + getloaduserresult.dbpassword);
                            int kt2 = 1;
                            foreach (SDFilerecord sdfilerecord in registerablesdfilerecordlist)
                            {
                                try
                                {
                                    bool IsDuplicateStructureFound = false;
                                    // IsDuplicateCompoundIDfound blocks the insert. Together with
                                    // IsDuplicateStructureFound it decides below whether the
                                    // record is inserted.
                                    bool IsDuplicateCompoundIDfound = false;
                                    pgsqlconnection.Open();
                                    pgsqlcommand = new NpgsqlCommand("select compound_name,duplicate_reason from bcf_reg_web_facade.get_structure_duplicates (@molfile,@compound_id_to_exclude)", pgsqlconnection);
                                    pgsqlcommand.Parameters.AddWithValue("@molfile", sdfilerecord.molfile);
                                    pgsqlcommand.Parameters.AddWithValue("@compound_id_to_exclude", DBNull.Value);
                                    pgsqlReader = pgsqlcommand.ExecuteReader();
                                    string reason = string.Empty;
                                    if (pgsqlReader.HasRows)
                                    { //rows means duplicate structures exist
                                        IsDuplicateStructureFound = true;
                                        var dt = new DataTable();
                                        dt.Load(pgsqlReader);
                                        numberofsdfilerecordswithDuplicateProblems++;
                                        // With duplicates disallowed, the record gets an error and
                                        // no reason text. Otherwise it gets a warning and a GUID
                                        // reason text that is written with the insert.
                                        if (!IsAllowDuplicatestructureregistration)
                                        {
                                            result.registrationerrors.Add("Error validating record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure found");
                                            sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure found");
                                        }
                                        else
                                        {
                                            numberofSDfilerecordswithDuplicateStructures++;
                                            result.bRegistrationWarning = true;
                                            result.registrationwarnings.Add("Warning validating record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure found");
                                            sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure found");
                                            Guid uid = Guid.NewGuid();
                                            reason = "Duplicate structure " + uid.ToString();
                                        }
                                    }
                                    pgsqlReader.Close();
                                    //check duplicate compound IDs
                                    pgsqlcommand = new NpgsqlCommand("select count(name) from bcf_reg_web_facade.v$cmp_compounds where name=@name or name like @namepattern", pgsqlconnection);
                                    // Same exact-or-underscore-suffix count as in
                                    // RegisterSDFileDemoversion; e.g. an existing ABC_2 blocks a
                                    // new ABC.
                                    pgsqlcommand.Parameters.AddWithValue("@name", sdfilerecord.compoundname.ToUpper());
                                    pgsqlcommand.Parameters.AddWithValue("@namepattern", sdfilerecord.compoundname.ToUpper() + "\\_%");
                                    long count = (long)pgsqlcommand.ExecuteScalar();
                                    // Any match is an error here, and the record keeps its ID
                                    // instead of being renamed.
                                    if (count > 0)
                                    {
                                        IsDuplicateCompoundIDfound = true;
                                        numberofSDfilerecordswithDuplicateStructures++;
                                        result.bRegistrationWarning = true;
                                        result.registrationerrors.Add("Error validating record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate compound ID found.");
                                        sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate compound ID found.");
                                    }
                                    // Either a disallowed duplicate structure or any duplicate ID
                                    // skips the insert, and each adds its own cannot-be-registered
                                    // message.
                                    if ((IsDuplicateStructureFound && !IsAllowDuplicatestructureregistration) || IsDuplicateCompoundIDfound)
                                    {
                                        if (IsDuplicateStructureFound && !IsAllowDuplicatestructureregistration)
                                        {
                                            sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure can not be registered");
                                        }
                                        if (IsDuplicateCompoundIDfound)
                                        {
                                            sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate compound ID can not be registered");
                                        }
                                    }
                                    else
                                    {
                                        pgsqlcommand.CommandText = "insert into bcf_reg_web_facade.v$compounds_edit (";
                                        pgsqlcommand.CommandText += "molfile,";
                                        pgsqlcommand.CommandText += "name,";
                                        if (!string.IsNullOrEmpty(reason))
                                        {
                                            pgsqlcommand.CommandText += "duplicate_reason,";
                                        }
                                        pgsqlcommand.CommandText = pgsqlcommand.CommandText.TrimEnd(',');
                                        pgsqlcommand.CommandText += ") values( ";
                                        pgsqlcommand.CommandText += "@molfile,";
                                        pgsqlcommand.Parameters.AddWithValue("@molfile", sdfilerecord.molfile.TrimEnd());
                                        pgsqlcommand.CommandText += "@compoundname,";
                                        pgsqlcommand.Parameters.AddWithValue("@compoundname", sdfilerecord.compoundname.Trim());
                                        if (!string.IsNullOrEmpty(reason))
                                        {
                                            pgsqlcommand.CommandText += "@duplicate_reason,";
                                            pgsqlcommand.Parameters.AddWithValue("@duplicate_reason", reason);
                                        }
                                        pgsqlcommand.CommandText = pgsqlcommand.CommandText.TrimEnd(',');
                                        pgsqlcommand.CommandText += " ) returning id;";
                                        try
                                        {
                                            // Because of "returning id", ExecuteScalar yields the
                                            // new row's id, which the overview read then uses.
                                            var scalar = pgsqlcommand.ExecuteScalar(); //scalar this returns Id of newly inserted compound
                                            result.messages.Add("Compound registered successfully. Compound ID " + scalar);
                                            pgsqlcommand = new NpgsqlCommand("select svg_rendering,mw_avg,sum_formula from bcf_reg_web_facade.v$cmp_overview where id=@id", pgsqlconnection);
                                            pgsqlcommand.Parameters.AddWithValue("@id", scalar);
                                            pgsqlReader = pgsqlcommand.ExecuteReader();
                                            if (pgsqlReader.HasRows)
                                            {
                                                var dt = new DataTable();
                                                dt.Load(pgsqlReader);
                                                DataRow row = dt.Rows[0];
                                                string pic = (string)row[0];
                                                if (string.IsNullOrEmpty(pic))
                                                {
                                                    sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Empty corresponding structure image found.");
                                                }
                                                else
                                                {
                                                    sdfilerecord.picture = pic;
                                                }
                                                if (row[1] != DBNull.Value)
                                                {
                                                    sdfilerecord.molweight = (double)row[1];
                                                }
                                                if (row[2] != DBNull.Value)
                                                {
                                                    sdfilerecord.sumformula = (string)row[2];
                                                }
                                            }
                                            else
                                            {
                                                sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: No corresponding structure image found.");
                                            }
                                            pgsqlReader.Close();
                                            numberofSDfilerecordsRegistered++;
                                        }
                                        catch (Exception ex)
                                        {
                                            result.bRegistrationError = true;
                                            numberofsdfilerecordswitherrors++;
                                            result.registrationerrors.Add("Error registering record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: " + ex.Message);
                                            sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: " + ex.Message);
                                        }
                                        finally
                                        {
                                            pgsqlconnection.Close();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failures before the insert stay on the record only, as in
                                    // RegisterSDFileDemoversion.
                                    sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: " + ex.Message);
                                }
                                finally
                                {
                                    if (pgsqlconnection != null)
                                    {
                                        pgsqlconnection.Close();
                                    }
                                }
                                if (sdfilerecord.errormessages.Count > 0)
                                {
                                    string detailerrormessages = string.Join("\n", sdfilerecord.errormessages.ToArray());
                                    sdfilerecord.serrormessages = detailerrormessages;
                                }
                                if (sdfilerecord.warningmessages.Count > 0)
                                {
                                    string detailwarningmessages = string.Join("\n", sdfilerecord.warningmessages.ToArray());
                                    sdfilerecord.swarningmessages = detailwarningmessages;
                                }
                                result.processedsdfilerecords.Add(sdfilerecord);
                                if (sdfilerecord.warningmessages.Count > 0 && sdfilerecord.errormessages.Count == 0)
                                {
                                    result.numberofregisteredrecordswithwarnings++;
                                }
                                else
                                {
                                    if (sdfilerecord.errormessages.Count > 0)
                                    {
                                        result.numberofrecordswitherrors++;
                                    }
                                    else
                                    {
                                        result.numberofregisteredrecordswithoutproblems++;
                                    }
                                }
                                kt2++;

                            }

                        }


                    }

                }
                catch (Exception ex)
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems reading input sdfile. Message: " + ex.Message;
                    return result;
                }

            }
            catch (Exception ex)
            {
                result.bError = true;
                result.fatalerrortext = "Exception in RegisterSDFile. Message : " + ex.Message;
            }
            finally
            {
                // The same three summary items as in RegisterSDFileDemoversion, built on every
                // exit path.
                var summaryitem = new RegisterSDFileresultItem();
                summaryitem.context = "Registered";
                summaryitem.value = numberofSDfilerecordsRegistered;
                result.items.Add(summaryitem);
                summaryitem = new RegisterSDFileresultItem();
                summaryitem.context = "Registration warnings";
                summaryitem.value = result.numberofregisteredrecordswithwarnings;
                result.items.Add(summaryitem);
                summaryitem = new RegisterSDFileresultItem();
                summaryitem.context = "Registration errors";
                summaryitem.value = numberofsdfilerecordswitherrors;
                result.items.Add(summaryitem);
                if (result.bRegistrationError)
                {
                    string registrationerrors = string.Join("\n", result.registrationerrors.ToArray());
                    result.sregistrationerrors = registrationerrors;
                }
                if (result.bRegistrationWarning)
                {
                    string registrationwarnings = string.Join("\n", result.registrationwarnings.ToArray());
                    result.sregistrationwarnings = registrationwarnings;
                }
                string messages = string.Join("\n", result.messages.ToArray());
                result.smessages = messages;

            }
            return result;
        }

        /// <summary>
        /// Registration variant for whole files, with progress printed to the console. It applies
        /// no maxrecords limit, stores each kept record's file position in recordnumber, and checks
        /// duplicate IDs by exact name only. Records blocked by a duplicate ID, or by a duplicate
        /// structure when those are disallowed, are counted in numberofvalidationerrors.
        /// numberofregisteredrecords tracks successful inserts as the loop goes.
        /// </summary>
        public RegisterSDFileBulkloadresult RegisterSDFileBulkload(string filename, string compoundnamefieldname)
        {
            var result = new RegisterSDFileBulkloadresult();
            string dbconnectstring = string.Empty;
            string loaduser = string.Empty;
            StreamReader? sdfilestreamreader = null;
            Regex regSDFilesplitter;
            bool? isWindows = null;
            int numberofsdfilerecordswithDuplicateProblems = 0;
            int numberofsdfilerecordswitherrors = 0;
            int numberofSDfilerecordsRegistered = 0;
            int numberofSDfilerecordswithDuplicateStructures = 0;
            try
            {
                Configuration? config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (config == null)
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding config file";
                    return result;
                }
                if (string.IsNullOrEmpty(compoundnamefieldname))
                {
                    result.bError = true;
                    result.fatalerrortext = "Empty compound ID field name";
                    return result;
                }
                dbconnectstring = GetAppSetting(config, "GetUserDBConnectinfo");
                if (string.IsNullOrEmpty(dbconnectstring))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding DBConnectinfo";
                    return result;
                }
                loaduser = GetAppSetting(config, "RegisterSDFileBulkloadChemRPSUsername");
                if (string.IsNullOrEmpty(loaduser))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding RegisterSDFileBulkloadChemRPSUsername";
                    return result;
                }
                string? sdfilepath = GetAppSetting(config, "SDFilepath");
                if (string.IsNullOrEmpty(sdfilepath))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding SDFilepath";
                    return result;
                }
                string? allowduplicatestructres = GetAppSetting(config, "AllowDuplicatestructureregistration");
                if (string.IsNullOrEmpty(allowduplicatestructres))
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems finding AllowDuplicatestructureregistration";
                    return result;
                }
                bool IsAllowDuplicatestructureregistration = bool.Parse(allowduplicatestructres);

                try
                {
                    string fullfilepath = Path.Combine(sdfilepath, filename);
                    sdfilestreamreader = new StreamReader(fullfilepath);
                    var firstline = new StringBuilder();
                    while (!sdfilestreamreader.EndOfStream)
                    {
                        int current_char = sdfilestreamreader.Read();
                        firstline.Append((char)current_char);
                        if (current_char == '\n')
                        {
                            break;
                        }
                    }
                    if (firstline.ToString().EndsWith("\r\n"))
                    {
                        isWindows = true;
                    }
                    else
                    {
                        isWindows = false;
                    }
                    sdfilestreamreader.Close();
                    if (isWindows == null)
                    {
                        result.bError = true;
                        result.fatalerrortext = "Not supported sdfile source operating system";
                        return result;
                    }

                    sdfilestreamreader = new StreamReader(fullfilepath);
                    // Same two-pass read and split as the other SD file methods.
                    string filecontents = sdfilestreamreader.ReadToEnd().TrimEnd();
                    if ((bool)isWindows)
                    {
                        regSDFilesplitter = new Regex(@"\$\$\$\$\s\s", RegexOptions.None);
                    }
                    else
                    {
                        regSDFilesplitter = new Regex(@"\$\$\$\$\s", RegexOptions.None);
                    }
                    sdfilestreamreader.Close();
                    string[] sdfilerecords = regSDFilesplitter.Split(filecontents);
                    if (sdfilerecords == null || sdfilerecords.Length == 0)
                    {
                        result.bError = true;
                        result.fatalerrortext = "Problems processing sdfile";
                        return result;
                    }
                    else
                    {
                        result.messages.Add("Found " + sdfilerecords.Length.ToString() + " sdfile records");
                        Console.WriteLine("Found " + sdfilerecords.Length.ToString() + " sdfile records");
                        int kt = 1;
                        var registerablesdfilerecordlist = new List<SDFilerecord>();
                        // Unlike the other registration methods, every piece of the file is
                        // parsed. kt still counts skipped pieces, so recordnumber reflects the
                        // position in the file.
                        foreach (string sdfilerecord in sdfilerecords)
                        {
                            if (!string.IsNullOrEmpty(sdfilerecord))
                            {
                                string[] sdfilerecordparts = Regex.Split(sdfilerecord, @"M\s+\s+END");
                                if (sdfilerecordparts != null && sdfilerecordparts.Length == 2)
                                {
                                    result.messages.Add("Processing sdfile record " + kt.ToString());
                                    string molfile = sdfilerecordparts[0];
                                    if (!string.IsNullOrEmpty(molfile))
                                    {
                                        molfile += "M  END";
                                        string properties = sdfilerecordparts[1];
                                        var regSDFilepropertyname = new Regex(@">(.*?)<" + compoundnamefieldname + ">((.*\n){2})");
                                        Match mProperty = regSDFilepropertyname.Match(properties);
                                        if (mProperty.Success)
                                        {
                                            int count = mProperty.Groups.Count;
                                            string compoundname = mProperty.Groups[count - 1].Value.Trim();
                                            if (!string.IsNullOrEmpty(compoundname))
                                            {
                                                result.messages.Add("Compound ID " + compoundname);
                                                var registerablesdfilerecord = new SDFilerecord();
                                                registerablesdfilerecord.recordnumber = kt;
                                                registerablesdfilerecord.molfile = molfile;
                                                registerablesdfilerecord.compoundname = compoundname;
                                                registerablesdfilerecordlist.Add(registerablesdfilerecord);
                                                result.messages.Add("Added processable SDFile record to list of registerable compounds");
                                            }
                                        }
                                    }
                                }
                            }
                            kt++;

                        }
                        if (registerablesdfilerecordlist.Count == 0)
                        {
                            result.bError = true;
                            result.fatalerrortext = "List of registerable compounds empty";
                            return result;
                        }
                        else
                        {
                            result.messages.Add("Found " + registerablesdfilerecordlist.Count + " registerable compounds");
                            Console.WriteLine("Found " + registerablesdfilerecordlist.Count + " registerable compounds");
                            result.numberofprocessedsdfilerecords = registerablesdfilerecordlist.Count;
                            NpgsqlConnection? pgsqlconnection = null;
                            NpgsqlCommand? pgsqlcommand = null;
                            NpgsqlDataReader? pgsqlReader = null;
                            getdbuserresult getloaduserresult = GetDBuser(loaduser);
                            if (getloaduserresult.bError)
                            {
                                result.bError = true;
                                result.fatalerrortext = getloaduserresult.errortext;
                                return result;
                            }
                            // Built once and reopened for each record, so one record's connection
                            // failure does not stop the others.
                            pgsqlconnection = new NpgsqlConnection(dbconnectstring + ";User Id = " + getloaduserresult.dbusername + "; Password =" + getloaduserresult.dbpassword);
                            int kt2 = 1;
                            foreach (SDFilerecord sdfilerecord in registerablesdfilerecordlist)
                            {
                                // IsError marks a record blocked by a duplicate check. It is
                                // tallied in the finally block, so the count holds even if a later
                                // step throws.
                                bool IsError = false;
                                try
                                {
                                    Console.WriteLine("Process SDFile record " + kt2.ToString() + " from " + registerablesdfilerecordlist.Count.ToString() + " total records");
                                    bool IsDuplicateStructureFound = false;
                                    bool IsDuplicateStructureIssueFound = false;
                                    bool IsDuplicateCompoundIDfound = false;
                                    pgsqlconnection.Open();
                                    // Only compound_name is selected here; as in the other
                                    // methods, only the presence of rows matters.
                                    pgsqlcommand = new NpgsqlCommand("select compound_name from bcf_reg_web_facade.get_structure_duplicates (@molfile,@compound_id_to_exclude)", pgsqlconnection);
                                    pgsqlcommand.Parameters.AddWithValue("@molfile", sdfilerecord.molfile);
                                    pgsqlcommand.Parameters.AddWithValue("@compound_id_to_exclude", DBNull.Value);
                                    pgsqlReader = pgsqlcommand.ExecuteReader();
                                    string reason = string.Empty;
                                    if (pgsqlReader.HasRows)
                                    { //rows means duplicate structures exist
                                        IsDuplicateStructureFound = true;
                                        var dt = new DataTable();
                                        dt.Load(pgsqlReader);
                                        numberofsdfilerecordswithDuplicateProblems++;
                                        numberofSDfilerecordswithDuplicateStructures++;
                                        // bRegistrationWarning is raised for any duplicate
                                        // structure, whether the setting makes it an error or a
                                        // warning.
                                        result.bRegistrationWarning = true;
                                        if (!IsAllowDuplicatestructureregistration)
                                        {
                                            IsError = true;
                                            result.registrationerrors.Add("Error validating record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure found");
                                            sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure found");
                                        }
                                        else
                                        {
                                            result.registrationwarnings.Add("Warning validating record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure found");
                                            sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure found");
                                        }
                                        // The reason text is made for any duplicate structure, but
                                        // it reaches the database only on the insert path, which a
                                        // disallowed duplicate never takes.
                                        Guid uid = Guid.NewGuid();
                                        reason = "Duplicate structure " + uid.ToString();
                                    }
                                    pgsqlReader.Close();
                                    //check duplicate compound IDs
                                    pgsqlcommand = new NpgsqlCommand("select count(name) from bcf_reg_web_facade.v$cmp_compounds where name=@name", pgsqlconnection);
                                    // Exact-name match only, unlike the other registration
                                    // methods: an existing ABC_2 does not block a new ABC.
                                    pgsqlcommand.Parameters.AddWithValue("@name", sdfilerecord.compoundname.ToUpper());
                                    long count = (long)pgsqlcommand.ExecuteScalar();
                                    if (count > 0)
                                    {
                                        IsError = true;
                                        IsDuplicateCompoundIDfound = true;
                                        numberofSDfilerecordswithDuplicateStructures++;
                                        result.bRegistrationWarning = true;
                                        result.registrationerrors.Add("Error validating record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate compound ID found.");
                                        sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate compound ID found.");
                                    }
                                    // Same blocking rule as RegisterSDFile: a disallowed duplicate
                                    // structure or any duplicate ID skips the insert.
                                    if ((IsDuplicateStructureFound && !IsAllowDuplicatestructureregistration) || IsDuplicateCompoundIDfound)
                                    {
                                        if (IsDuplicateStructureFound && !IsAllowDuplicatestructureregistration)
                                        {
                                            sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate structure can not be registered");
                                        }
                                        else
                                        {
                                            if (IsDuplicateStructureFound && IsAllowDuplicatestructureregistration)
                                            {
                                                IsDuplicateStructureIssueFound = true;
                                            }
                                        }
                                        if (IsDuplicateCompoundIDfound)
                                        {
                                            sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Duplicate compound ID can not be registered");
                                        }
                                    }
                                    else
                                    {
                                        pgsqlcommand.CommandText = "insert into bcf_reg_web_facade.v$compounds_edit (";
                                        pgsqlcommand.CommandText += "molfile,";
                                        pgsqlcommand.CommandText += "name,";
                                        if (!string.IsNullOrEmpty(reason))
                                        {
                                            pgsqlcommand.CommandText += "duplicate_reason,";
                                        }
                                        pgsqlcommand.CommandText = pgsqlcommand.CommandText.TrimEnd(',');
                                        pgsqlcommand.CommandText += ") values( ";
                                        pgsqlcommand.CommandText += "@molfile,";
                                        pgsqlcommand.Parameters.AddWithValue("@molfile", sdfilerecord.molfile.TrimEnd());
                                        pgsqlcommand.CommandText += "@compoundname,";
                                        pgsqlcommand.Parameters.AddWithValue("@compoundname", sdfilerecord.compoundname.Trim());
                                        if (!string.IsNullOrEmpty(reason))
                                        {
                                            pgsqlcommand.CommandText += "@duplicate_reason,";
                                            pgsqlcommand.Parameters.AddWithValue("@duplicate_reason", reason);
                                        }
                                        pgsqlcommand.CommandText = pgsqlcommand.CommandText.TrimEnd(',');
                                        pgsqlcommand.CommandText += " ) returning id;";
                                        try
                                        {
                                            // Because of "returning id", ExecuteScalar yields the
                                            // new compound's id for the overview read that
                                            // follows.
                                            var scalar = pgsqlcommand.ExecuteScalar(); //scalar this returns Id of newly inserted compound
                                            result.messages.Add("Compound registered successfully. Compound ID " + scalar);
                                            pgsqlcommand = new NpgsqlCommand("select svg_rendering,mw_avg,sum_formula from bcf_reg_web_facade.v$cmp_overview where id=@id", pgsqlconnection);
                                            pgsqlcommand.Parameters.AddWithValue("@id", scalar);
                                            pgsqlReader = pgsqlcommand.ExecuteReader();
                                            if (pgsqlReader.HasRows)
                                            {
                                                var dt = new DataTable();
                                                dt.Load(pgsqlReader);
                                                DataRow row = dt.Rows[0];
                                                string pic = (string)row[0];
                                                if (string.IsNullOrEmpty(pic))
                                                {
                                                    sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: Empty corresponding structure image found.");
                                                }
                                                else
                                                {
                                                    sdfilerecord.picture = pic;
                                                }
                                                if (row[1] != DBNull.Value)
                                                {
                                                    sdfilerecord.molweight = (double)row[1];
                                                }
                                                if (row[2] != DBNull.Value)
                                                {
                                                    sdfilerecord.sumformula = (string)row[2];
                                                }
                                            }
                                            else
                                            {
                                                sdfilerecord.warningmessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: No corresponding structure image found.");
                                            }
                                            pgsqlReader.Close();
                                            if (IsDuplicateStructureIssueFound)
                                            {
                                                result.numberofregisteredrecordswithwarnings++;
                                            }
                                            numberofSDfilerecordsRegistered++;
                                        }
                                        catch (Exception ex)
                                        {
                                            result.bRegistrationError = true;
                                            numberofsdfilerecordswitherrors++;
                                            result.registrationerrors.Add("Error registering record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: " + ex.Message);
                                            sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: " + ex.Message);
                                        }
                                        finally
                                        {
                                            pgsqlconnection.Close();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failures before the insert are kept on the record only and
                                    // do not reach registrationerrors.
                                    sdfilerecord.errormessages.Add("Record " + kt2.ToString() + " Compound ID " + sdfilerecord.compoundname + " Message: " + ex.Message);
                                }
                                finally
                                {
                                    // Runs whether or not the record's steps threw, so each
                                    // blocked record adds exactly one to numberofvalidationerrors.
                                    if (IsError)
                                    {
                                        result.numberofvalidationerrors++;
                                    }
                                    if (pgsqlconnection != null)
                                    {
                                        pgsqlconnection.Close();
                                    }
                                }
                                // Refreshed after every record, so the total stays current as the
                                // loop goes.
                                result.numberofregisteredrecords = numberofSDfilerecordsRegistered;
                                if (sdfilerecord.errormessages.Count > 0)
                                {
                                    string detailerrormessages = string.Join("\n", sdfilerecord.errormessages.ToArray());
                                    sdfilerecord.serrormessages = detailerrormessages;
                                }
                                if (sdfilerecord.warningmessages.Count > 0)
                                {
                                    string detailwarningmessages = string.Join("\n", sdfilerecord.warningmessages.ToArray());
                                    sdfilerecord.swarningmessages = detailwarningmessages;
                                }
                                result.processedsdfilerecords.Add(sdfilerecord);
                                // The same three-way grouping as in the other registration
                                // methods: warnings only, any error, or neither.
                                if (sdfilerecord.warningmessages.Count > 0 && sdfilerecord.errormessages.Count == 0)
                                {
                                    result.numberofregisteredrecordswithwarnings++;
                                }
                                else
                                {
                                    if (sdfilerecord.errormessages.Count > 0)
                                    {
                                        result.numberofrecordswitherrors++;
                                    }
                                    else
                                    {
                                        result.numberofregisteredrecordswithoutproblems++;
                                    }
                                }
                                kt2++;

                            }

                        }


                    }

                }
                catch (Exception ex)
                {
                    result.bError = true;
                    result.fatalerrortext = "Problems reading input sdfile. Message: " + ex.Message;
                    return result;
                }

            }
            catch (Exception ex)
            {
                result.bError = true;
                result.fatalerrortext = "Exception in RegisterSDFileBulkload. Message : " + ex.Message;
            }
            finally
            {
                // Only the joined strings are built here, since this result type has no summary
                // items.
                if (result.bRegistrationError)
                {
                    string registrationerrors = string.Join("\n", result.registrationerrors.ToArray());
                    result.sregistrationerrors = registrationerrors;
                }
                if (result.bRegistrationWarning)
                {
                    string registrationwarnings = string.Join("\n", result.registrationwarnings.ToArray());
                    result.sregistrationwarnings = registrationwarnings;
                }
                string messages = string.Join("\n", result.messages.ToArray());
                result.smessages = messages;

            }
            return result;
        }
    }
}
