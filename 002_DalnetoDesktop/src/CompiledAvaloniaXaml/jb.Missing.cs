using Avalonia;
using Avalonia.Controls;

namespace CompiledAvaloniaXaml
{
    public partial class jb
    {
        public static object bpc(IServiceProvider sp) => throw new NotImplementedException();
        public static object bpe(IServiceProvider sp) => throw new NotImplementedException();
        public static object bpg(IServiceProvider sp) => throw new NotImplementedException();

        private partial class XamlClosure_5
        {
            public static object Build_1(IServiceProvider sp) => throw new NotImplementedException();
            public static object Build_3(IServiceProvider sp) => throw new NotImplementedException();
            public static object Build_4(IServiceProvider sp) => throw new NotImplementedException();
            private static Context CreateContext(IServiceProvider sp) => throw new NotImplementedException();

            private sealed class Context
            {
                public INameScope AvaloniaNameScope { get; } = new NameScope();
            }
        }
    }
}
