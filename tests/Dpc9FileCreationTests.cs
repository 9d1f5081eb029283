/*
 * Tests writing a comma-separated DPC9 file from an XML table, one line per row. The 16-character
 * context splits into two 8-character fields, and a context too short to split makes the call
 * fail.
 */
using System;
using System.IO;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class Dpc9FileCreationTests
    {
        /// <summary>
        /// Column list in the Tables.Make form: each entry is a name or name:type, and string is
        /// the default type.
        /// </summary>
        const string Columns = "conawaycode,trandate:DateTime,sernum:Int32,context,quantity:Decimal,task,lot:Int32";

        [Fact]
        public void WritesOneCommaLinePerRow()
        {
            using (var folder = new TempFolder())
            {
                string xml = folder.Xml("dpc9.xml", Tables.Make(Columns,
                    new object[] { "CW01", new DateTime(2024, 1, 5), 7, "1203320000012345", 5.0m, "DR", 1 },
                    new object[] { "CW02", new DateTime(2024, 2, 29), 8, "12033200000123459", 12.5m, "CR", 2 }));
                Ldcommon.ldclasslibrary session = Db.Session();

                string result = new DematInsert().dpc9FileCreation(session, folder.Path, xml, out string file);

                Assert.Equal("", result);
                // The file name is DPC9_, then today's date as yyMMdd, then the user id U1, with
                // the .iif extension.
                Assert.Equal(folder.Path + "\\DPC9_" + DateTime.Now.ToString("yyMMdd") + "_U1.iif", file);
                // Dates become yyyyMMdd, and quantities drop trailing zeros (5.0 becomes 5). The
                // 17-character context keeps only its first 16 characters.
                Assert.Equal(new[] { "CW01,20240105,7,12033200,00012345,5,DR,1", "CW02,20240229,8,12033200,00012345,12.5,CR,2" }, File.ReadAllLines(file));
            }
        }

        [Fact]
        public void ShortContextFails()
        {
            using (var folder = new TempFolder())
            {
                // A 6-character context cannot fill two 8-character fields, so the call returns
                // null and an empty file path.
                string xml = folder.Xml("dpc9.xml", Tables.Make(Columns, new object[] { "CW01", new DateTime(2024, 1, 5), 7, "120332", 5.0m, "DR", 1 }));
                Ldcommon.ldclasslibrary session = Db.Session();

                Assert.Null(new DematInsert().dpc9FileCreation(session, folder.Path, xml, out string file));
                Assert.Equal("", file);
                Assert.StartsWith("Error :", session.gcErrormessage);
            }
        }
    }
}
