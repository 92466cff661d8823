// Stand-ins for the two start-up contract types of the form host's add-in model, which do not exist
// under Mono: the argument array the host hands to a form's constructor, and the attribute that marks
// the class the host creates.
namespace System.AddIn.Contract.Collections
{
    public interface IRemoteArgumentArrayContract
    {
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Contract
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EntryPointAttribute : Attribute
    {
        public EntryPointAttribute(int id)
        {
        }
    }
}
