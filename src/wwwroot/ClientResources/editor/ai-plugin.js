/*
 * TinyMCE 6 plugin tiny_ai: a toolbar menu button with one item per action PromptBuilder knows.
 * An item posts the editor's HTML to api/editor/ai/action with the page's cookies, so the server
 * sees the signed-in user. Translate asks for the language first; the others send none, so the
 * request's default applies. The answer replaces the content, and a failure shows the status and
 * the server's text.
 */
tinymce.PluginManager.add('tiny_ai', (editor) => {
    const actions = { rewrite: 'Rewrite', improve: 'Improve', summarize: 'Summarize', expand: 'Expand', translate: 'Translate' };

    const run = async (action) => {
        const body = { action, html: editor.getContent() };
        if (action === 'translate') {
            const language = prompt('Translate to which language?');
            if (!language) return;
            body.language = language;
        }

        editor.setProgressState(true);
        try {
            const response = await fetch('/api/editor/ai/action', {
                method: 'POST',
                credentials: 'same-origin',
                headers: { 'Content-Type': 'application/json' },
                body: JSON.stringify(body)
            });
            if (!response.ok) {
                editor.notificationManager.open({ text: `${response.status}: ${await response.text()}`, type: 'error' });
                return;
            }
            const result = await response.json();
            editor.setContent(result.html);
            editor.notificationManager.open({ text: `Tokens: ${result.tokens}, cost: ${result.cost}`, type: 'success', timeout: 5000 });
        } catch (error) {
            editor.notificationManager.open({ text: `AI request failed: ${error.message}`, type: 'error' });
        } finally {
            editor.setProgressState(false);
        }
    };

    editor.ui.registry.addMenuButton('tiny_ai', {
        text: 'AI',
        fetch: (callback) => callback(Object.entries(actions).map(([action, text]) => ({
            type: 'menuitem',
            text,
            onAction: () => run(action)
        })))
    });
});
