// JavaScript side of NotesOnline.Client.Editor.TextEditor: a Quill editor on the component's two elements.
window.textEditor = {
    create: function (toolbarElement, editorElement, theme, placeholder, debugLevel, readOnly) {
        editorElement.quill = new Quill(editorElement, {
            modules: { toolbar: toolbarElement },
            theme: theme,
            placeholder: placeholder,
            debug: debugLevel,
            readOnly: readOnly
        });
    },
    loadHtml: function (editorElement, html) {
        var quill = editorElement.quill;
        quill.setContents(quill.clipboard.convert(html || ''), 'api');
    },
    getHtml: function (editorElement) {
        return editorElement.quill.root.innerHTML;
    }
};
