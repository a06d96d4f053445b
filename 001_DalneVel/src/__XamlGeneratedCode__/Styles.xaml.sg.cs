namespace __XamlGeneratedCode__ {
    [global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class __Type21063739F0535E5A: global::Microsoft.Maui.Controls.ResourceDictionary {
        /// <summary>
        /// Constructing this dictionary always loads its style definitions, so merging it into app
        /// resources needs no further setup call.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute ( "Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        public  __Type21063739F0535E5A () {
            // InitializeComponent lives in the other part of this partial class and fills the
            // dictionary from the compiled Styles.xaml.
            this.InitializeComponent();
        }
    }
}
