using System.IO;

namespace JalroLin.Tests;

/// <summary>A small SimaticML export folder written by hand: Main calls FC_Fill, which writes TankLevel.</summary>
internal static class Exports
{
    internal const string Main = """
<Document><SW.Blocks.OB ID="0"><AttributeList><Name>Main</Name><Number>1</Number><ProgrammingLanguage>SCL</ProgrammingLanguage></AttributeList>
<ObjectList><SW.Blocks.CompileUnit ID="1"><AttributeList><NetworkSource><StructuredText>
<Access Scope="Call"><CallInfo Name="FC_Fill" BlockType="FC"></CallInfo></Access><Token Text=";"/>
</StructuredText></NetworkSource><ProgrammingLanguage>SCL</ProgrammingLanguage></AttributeList></SW.Blocks.CompileUnit></ObjectList>
</SW.Blocks.OB></Document>
""";

    internal const string Fill = """
<Document><SW.Blocks.FC ID="0"><AttributeList><Name>FC_Fill</Name><Number>1</Number><ProgrammingLanguage>SCL</ProgrammingLanguage></AttributeList>
<ObjectList><SW.Blocks.CompileUnit ID="1"><AttributeList><NetworkSource><StructuredText>
<Access Scope="GlobalVariable"><Symbol><Component Name="TankLevel"/></Symbol></Access><Token Text=":="/><Access Scope="LiteralConstant"><Constant><ConstantValue>42</ConstantValue></Constant></Access><Token Text=";"/>
</StructuredText></NetworkSource><ProgrammingLanguage>SCL</ProgrammingLanguage></AttributeList></SW.Blocks.CompileUnit></ObjectList>
</SW.Blocks.FC></Document>
""";

    internal const string Orphan = """
<Document><SW.Blocks.FC ID="0"><AttributeList><Name>FC_Orphan</Name><Number>2</Number><ProgrammingLanguage>SCL</ProgrammingLanguage></AttributeList></SW.Blocks.FC></Document>
""";

    /// <summary>Writes root/exports/PLC_1/Blocks/*.xml and returns the exports folder.</summary>
    internal static string Write(string root)
    {
        var blocks = Directory.CreateDirectory(Path.Combine(root, "exports", "PLC_1", "Blocks")).FullName;
        File.WriteAllText(Path.Combine(blocks, "Main.xml"), Main);
        File.WriteAllText(Path.Combine(blocks, "FC_Fill.xml"), Fill);
        File.WriteAllText(Path.Combine(blocks, "FC_Orphan.xml"), Orphan);
        return Path.Combine(root, "exports");
    }
}

/// <summary>A folder under the temp path, deleted after the test.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("jalrolin-").FullName;
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
