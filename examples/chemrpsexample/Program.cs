// The short example: bulk-loads sdfiles/example.sdf, searches the compounds that contain a benzene ring
// as the mapped user example$viewer and prints each hit's ID, formula and weight.
using chemrps;

// Runs three steps on one library instance: load an SD file keyed by its "ID" field, fetch
// database credentials for "viewer", then run a substructure query and look up details for the
// hits. Each step returns an object with bError; on failure the program prints its text and exits
// with 1, so later steps never run without data or credentials.
var library = new chemrpslibrary();
chemrpslibrary.RegisterSDFileBulkloadresult loadresult = library.RegisterSDFileBulkload("example.sdf", "ID");
if (loadresult.bError)
{
    Console.WriteLine(loadresult.fatalerrortext);
    return 1;
}
Console.WriteLine("Registered " + loadresult.numberofregisteredrecords + " of " + loadresult.numberofprocessedsdfilerecords + " compounds");
chemrpslibrary.getdbuserresult dbuser = library.GetDBuser("viewer");
if (dbuser.bError)
{
    Console.WriteLine(dbuser.errortext);
    return 1;
}
// Both the query and the structure lookup get this same userinfo, so both run as one database
// user.
var userinfo = new chemrpslibrary.userinfo { dbusername = dbuser.dbusername, dbpassword = dbuser.dbpassword };
// The single AND rule applies a molsearch "contains" operator to the molecule field, with the
// benzene SMILES between pipes as its value.
string query = """
    {"condition":"AND","rules":[{"id":"molecule","field":"molecule","type":"molsearch","input":"text","operator":"contains",
    "value":"|c1ccccc1|","data":{"root":"compounds","field":"molecule"}}],"valid":true,"setdomain":false}
    """;
chemrpslibrary.FastExecutequeryresult queryresult = library.FastExecutequery(query, userinfo);
if (queryresult.bError)
{
    Console.WriteLine(queryresult.errortext);
    return 1;
}
// The hits' name values serve as the compound IDs for the structure lookup below.
List<string> compoundidlist = queryresult.compounditems.Select(item => item.name).ToList();
Console.WriteLine(compoundidlist.Count + " compounds contain a benzene ring:");
foreach (chemrpslibrary.compounditem item in library.RetrieveStructureinformationforcompoundidlist(compoundidlist, userinfo).compounditemlist)
{
    Console.WriteLine(item.name + "  " + item.sumformula + "  " + item.molweight);
}
return 0;
