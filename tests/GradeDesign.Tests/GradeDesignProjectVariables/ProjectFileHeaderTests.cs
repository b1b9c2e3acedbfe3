using System.IO;
using System.Text;
using GradeDesignProjectVariables;
using Xunit;

namespace GradeDesign.Tests.GradeDesignProjectVariables
{
    // ProjectVariables and the layer classes cannot be loaded under Mono (LayerVariables has a
    // BitmapSource field), so the project file's integrity check is tested on the header class
    // that Save and Load use for it.
    public class ProjectFileHeaderTests
    {
        [Fact]
        public void ChangedProjectFileFailsTheChecksum()
        {
            byte[] bytes;
            using (var file = new MemoryStream())
            {
                // Laid out as Save writes it: header, project data, SHA-256 of both.
                new ProjectFileHeader().WriteTo(file);
                var data = Encoding.UTF8.GetBytes("<ProjectVariables />");
                file.Write(data, 0, data.Length);
                file.Position = 0;
                var hash = ProjectFileHeader.CalculateHash(file);
                file.Position = file.Length;
                file.Write(hash, 0, hash.Length);
                bytes = file.ToArray();

                file.Position = 0;
                Assert.NotNull(ProjectFileHeader.ReadHeader(file));
            }
            Assert.True(ProjectFileHeader.CheckHash(bytes));

            bytes[ProjectFileHeader.HEADER_LENGTH] ^= 1;

            Assert.False(ProjectFileHeader.CheckHash(bytes));
        }
    }
}
