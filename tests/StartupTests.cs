/*
 * Checks the library's module startup and shutdown support: using a wrapper initializes the module
 * and registers a domain unload handler, load exceptions keep their message, inner and nested
 * exceptions through ToString and serialization, and the domain handle is reference counted.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using bXMLManaged;
using CrtImplementationDetails;
using Xunit;

public class StartupTests
{
    [Fact]
    public void UsingTheLibraryStartsTheModuleAndRegistersItsUnload()
    {
        using (var wrapper = new bXMLWrapper())
        {
            wrapper.bXMLElement_SetRootElement("root");
        }
        Assert.True(Module1.IsInitialized());
        Assert.Equal(1, Module1.domainInitialized);
        // Looks for a handler named DomainUnload among the handlers the uninitializer holds.
        Assert.Contains(ModuleUninitializer._ModuleUninitializer.Cast<EventHandler>(), handler => handler.Method.Name == "DomainUnload");
        Assert.True(Module1.HasDomainHandle());
    }

    [Fact]
    public void LoadExceptionsCarryTheirTexts()
    {
        var primary = new InvalidOperationException("first failure");
        var nested = new ArgumentException("second failure");
        var failed = Assert.Throws<ModuleLoadException>(() => Module1.ThrowModuleLoadException("stage text", primary));
        Assert.Equal("stage text", failed.Message);
        Assert.Same(primary, failed.InnerException);
        var handler = Assert.Throws<ModuleLoadExceptionHandlerException>(() => Module1.ThrowNestedModuleLoadException(primary, nested));
        // The nested-failure exception carries ModuleLoadException.Nested as its message and keeps
        // the second exception as NestedException.
        Assert.Equal(ModuleLoadException.Nested, handler.Message);
        Assert.Same(nested, handler.NestedException);
        string text = handler.ToString();
        // ToString puts the primary failure before its end marker and the nested failure after its
        // start marker.
        Assert.True(text.IndexOf("first failure") < text.IndexOf("--- End of primary exception ---"));
        Assert.True(text.IndexOf("--- Start of nested exception ---") < text.IndexOf("second failure"));
        // With no exceptions the nested section is still written, with empty lines between its
        // start and end markers.
        Assert.Contains("--- Start of nested exception ---\n\n--- End", new ModuleLoadExceptionHandlerException("m", null, null).ToString());
    }

    [Fact]
    public void NestedExceptionSurvivesSerialization()
    {
        var original = new ModuleLoadExceptionHandlerException("message", new Exception("inner"), new Exception("nested"));
        // The BinaryFormatter round trip shows that the nested exception is saved and restored
        // along with the message and inner exception.
        var formatter = new BinaryFormatter();
        var stream = new MemoryStream();
        formatter.Serialize(stream, original);
        stream.Position = 0;
        var copy = (ModuleLoadExceptionHandlerException)formatter.Deserialize(stream);
        Assert.Equal("message", copy.Message);
        Assert.Equal("inner", copy.InnerException.Message);
        Assert.Equal("nested", copy.NestedException.Message);
    }

    [Fact]
    public void DomainHandleLivesWhileReferenced()
    {
        // The count is shared with the rest of the process, so the test returns it to its starting
        // value at the end.
        int references = Module1.domainRefCount;
        Assert.True(Module1.AcquireDomain());
        Assert.Equal(references + 1, Module1.domainRefCount);
        // Releasing references + 1 times undoes the acquire above and every earlier one, which
        // drops the handle.
        for (int release = 0; release <= references; release++)
        {
            Module1.ReleaseDomain();
        }
        Assert.False(Module1.HasDomainHandle());
        // Acquiring the starting number of references again brings the handle back and the count
        // to where it began.
        for (int acquire = 0; acquire < references; acquire++)
        {
            Module1.AcquireDomain();
        }
        Assert.True(Module1.HasDomainHandle());
        Assert.Equal(references, Module1.domainRefCount);
    }
}
