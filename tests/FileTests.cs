/*
 * Checks the service's file calls over SOAP, with each upload under a fresh Guid name so that
 * tests do not see each other's files. What is uploaded is then listed, sized, hashed and
 * downloaded. A wrong length, a folder in the name or a missing file gets a refusal, zero, empty
 * or nil answer instead.
 */
using System;
using System.Text;
using Xunit;

public class FileTests
{
    static string Upload(string content)
    {
        string name = Guid.NewGuid() + ".txt";
        // content.Length counts characters, which equals the UTF-8 byte count only because the
        // tests upload ASCII text.
        Assert.Equal("OK", Soap.Call("UploadFile", "f", Encoding.UTF8.GetBytes(content), "fileName", name, "lenght", content.Length).Value);
        return name;
    }

    [Fact]
    public void Online() => Assert.Equal("true", Soap.Call("Online").Value);

    [Fact]
    public void UploadFileWritesTheFileThatListFilesNames() => Assert.Contains(Upload("hello"), Soap.Strings(Soap.Call("ListFiles")));

    [Fact]
    public void UploadFileWithTheWrongLengthWritesNothing()
    {
        string name = Guid.NewGuid() + ".txt";
        // Sending five bytes against a declared 4 gives the refusal that names both numbers.
        Assert.Equal("Boyut Hatası=Gönderilen:5 -Olması Gereken:4", Soap.Call("UploadFile", "f", Encoding.UTF8.GetBytes("hello"), "fileName", name, "lenght", 4).Value);
        Assert.DoesNotContain(name, Soap.Strings(Soap.Call("ListFiles")));
    }

    [Fact]
    public void AFileNameWithAFolderInItIsRefused()
    {
        string name = Upload("hello");
        Assert.Null(Soap.Call("DownloadFile", "filename", "../ONLINE/" + name));
        Assert.Equal("Dosya Adı Hatası=../" + name, Soap.Call("UploadFile", "f", Encoding.UTF8.GetBytes("hello"), "fileName", "../" + name, "lenght", 5).Value);
    }

    [Fact]
    public void GetLenghtAnswersTheSizeOrZero()
    {
        Assert.Equal("5", Soap.Call("GetLenght", "filename", Upload("hello")).Value);
        Assert.Equal("0", Soap.Call("GetLenght", "filename", "missing.txt").Value);
    }

    [Fact]
    public void CreateCheckSumAnswersTheMd5OrNothing()
    {
        // This is the MD5 of "hello" in lowercase hex.
        Assert.Equal("5d41402abc4b2a76b9719d911017c592", Soap.Call("CreateCheckSum", "filename", Upload("hello")).Value);
        Assert.Equal("", Soap.Call("CreateCheckSum", "filename", "missing.txt").Value);
    }

    [Fact]
    public void DownloadFileAnswersTheBytesOrNil()
    {
        Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("hello")), Soap.Call("DownloadFile", "filename", Upload("hello")).Value);
        Assert.Null(Soap.Call("DownloadFile", "filename", "missing.txt"));
    }
}
