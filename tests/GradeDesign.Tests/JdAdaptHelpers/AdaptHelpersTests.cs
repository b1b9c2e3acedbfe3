using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AdaptJsonPlugin;
using ImportHelpers;
using JdAdaptHelpers;
using Xunit;
using AdaptPoint = AgGateway.ADAPT.ApplicationDataModel.Shapes.Point;

namespace GradeDesign.Tests.JdAdaptHelpers
{
    /// <summary>
    /// The program loads its ADAPT plugins once, from the ADAPT folder beside JdAdaptHelpers.dll, so
    /// the tests put the JSON plugin there. The card folder is named as a user picks it on Windows:
    /// AdaptImportHelper only knows '\' separators, and on Linux a '\' is part of the folder's name.
    /// </summary>
    public class AdaptHelpersTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "gd044-" + Guid.NewGuid().ToString("N"));

        // One logged-data operation of three points about 44 m apart, in the JSON plugin's card format.
        private const string CARD = @"{""Catalog"": {""Description"": ""Card 1"",
  ""Growers"": [{""Id"": {""ReferenceId"": 1}, ""Name"": ""Smith""}],
  ""Farms"": [{""Id"": {""ReferenceId"": 2}, ""Description"": ""Home""}],
  ""Fields"": [{""Id"": {""ReferenceId"": 3}, ""Description"": ""Paddock 1""}]},
 ""Documents"": {""LoggedData"": [{""GrowerId"": 1, ""FarmId"": 2, ""FieldId"": 3,
  ""TimeScopes"": [{""DateContext"": ""ActualStart"", ""TimeStamp1"": ""2021-03-04T08:00:00""}, {""DateContext"": ""ActualEnd"", ""TimeStamp1"": ""2021-03-04T10:00:00""}],
  ""OperationData"": [{""OperationType"": ""Unknown"", ""SpatialRecords"": [{""Geometry"": {""X"": 151.9, ""Y"": -27.5, ""Z"": 101.5}},
   {""Geometry"": {""X"": 151.9, ""Y"": -27.5004, ""Z"": 101.25}}, {""Geometry"": {""X"": 151.9, ""Y"": -27.5008, ""Z"": 101.0}}]}]}]}}";

        public AdaptHelpersTests() => Directory.CreateDirectory(_folder);

        public void Dispose() => Directory.Delete(_folder, true);

        private static void installPlugin()
        {
            var adapt = Path.Combine(Path.GetDirectoryName(typeof(AdaptHelpers).Assembly.Location), "ADAPT");
            Directory.CreateDirectory(adapt);
            File.Copy(typeof(JsonPlugin).Assembly.Location, Path.Combine(adapt, "AdaptJsonPlugin.dll"), true);
        }

        private string writeCard(string card = CARD)
        {
            var jdData = Path.Combine(_folder, "card") + "\\JD-Data";
            Directory.CreateDirectory(jdData);
            File.WriteAllText(Path.Combine(jdData, "card.adapt.json"), card);
            return jdData;
        }

        [Fact]
        public async Task LoggedOperationImportsWithItsNamesAndPoints()
        {
            installPlugin();
            var (error, operations) = await AdaptImportHelper.importElevationFromADAPT(writeCard());

            Assert.Null(error);
            var operation = Assert.Single(operations);
            Assert.Equal("2021-03-04_Smith_Home_Paddock 1_Unknown (2hr)", operation.Name);
            var (name, store) = Assert.Single(await AdaptImportHelper.importElevationFromADAPTOperationData(operations, 0, ""));
            Assert.Equal(operation.Name + " [3 records]", name);
            Assert.Equal((56, "S"), (store.UTMZone, store.UTMNS));
            Assert.Equal(new[] { 101.5, 101.25, 101.0 }, store.Points.Select(p => p.Z));
        }

        // The card's points lie at 151.9 E, in zone 56; a project in zone 55 S gets them at zone-55 coordinates.
        [Fact]
        public async Task LoggedPointsGoIntoTheProjectsZone()
        {
            installPlugin();
            var (_, operations) = await AdaptImportHelper.importElevationFromADAPT(writeCard());

            var (_, store) = Assert.Single(await AdaptImportHelper.importElevationFromADAPTOperationData(operations, 55, "S"));

            Assert.Equal((55, "S"), (store.UTMZone, store.UTMNS));
            var expected = global::CommonLib.HelperCode.CoordsConvert.ConvertLlToUtm(new System.Windows.Point(151.9, -27.5), 55);
            Assert.Equal(expected.X, store.Points.First().X, 3);
            Assert.Equal(expected.Y, store.Points.First().Y, 3);
        }

        [Fact]
        public void OperationWithoutAnEndTimeIsListedWithAZeroSpan()
        {
            installPlugin();
            writeCard(CARD.Replace(@", {""DateContext"": ""ActualEnd"", ""TimeStamp1"": ""2021-03-04T10:00:00""}", ""));

            var (name, _) = Assert.Single(AdaptHelpers.GetOperationData(_folder, null));

            Assert.Equal("2021-03-04_Smith_Home_Paddock 1_Unknown (0hr)", name);
        }

        // The stand-in model names one operation type; the second operation's type is given by its number.
        [Fact]
        public void OperationsOfDifferentTypesInOneLoggedDataAreAllListed()
        {
            installPlugin();
            writeCard(CARD.Replace(@"}]}]}]}}", @"}]}, {""OperationType"": 1, ""SpatialRecords"": []}]}]}}"));

            var names = AdaptHelpers.GetOperationData(_folder, null).Select(o => o.Item1);

            Assert.Equal(new[] { "2021-03-04_Smith_Home_Paddock 1_Unknown (2hr)", "2021-03-04_Smith_Home_Paddock 1_1 (2hr)" }, names);
        }

        [Fact]
        public void ImportedCardExportsToACardThatReadsTheSame()
        {
            installPlugin();
            writeCard();
            var imported = AdaptHelpers.GetOperationData(_folder, null).ToList();
            var output = Path.Combine(_folder, "out");

            // The model to export is picked by its catalog description, whatever its case.
            typeof(AdaptHelpers).GetMethod("export", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { "ADAPT JSON", "", output, "CARD 1" });
            var exported = AdaptHelpers.GetOperationData(output, null).ToList();

            Assert.Equal(imported.Select(o => o.Item1), exported.Select(o => o.Item1));
            Assert.Equal(new double?[] { 101.5, 101.25, 101.0 }, exported.Single().Item2.GetSpatialRecords().Select(r => ((AdaptPoint)r.Geometry).Z));
        }

        [Fact]
        public void FolderWithNoPluginGivesTheProgramsMessage()
        {
            // A second copy of the program's assembly, beside an empty ADAPT folder, with plugin state of its own.
            var app = Path.Combine(_folder, "app");
            Directory.CreateDirectory(Path.Combine(app, "ADAPT"));
            File.Copy(typeof(AdaptHelpers).Assembly.Location, Path.Combine(app, "JdAdaptHelpers.dll"));
            writeCard();
            var helpers = Assembly.LoadFile(Path.Combine(app, "JdAdaptHelpers.dll")).GetType(typeof(AdaptHelpers).FullName);

            var ex = Assert.Throws<TargetInvocationException>(() => helpers.GetMethod("GetOperationData").Invoke(null, new object[] { _folder, null }));
            Assert.IsType<FileNotFoundException>(ex.InnerException);
            Assert.StartsWith("Unable to find any handlers to parse this data", ex.InnerException.Message);
        }
    }
}
