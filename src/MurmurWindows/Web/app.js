// The workspace page. It talks to Murmur only through the murmur message handler and the
// murmur-* window events that the host raises.
(function () {
  const $ = id => document.getElementById(id);
  const post = message => window.webkit.messageHandlers.murmur.postMessage(message);
  let listening = false;

  function dictionary() {
    return $('dictionary').value.split('\n').map(line => line.trim()).filter(Boolean).map(line => {
      const at = line.indexOf('=');
      return at < 0 ? line : { from: line.slice(0, at).trim(), to: line.slice(at + 1).trim() };
    });
  }

  function say(text, error) {
    $('state').textContent = text;
    $('state').className = error ? 'error' : '';
  }

  window.addEventListener('murmur-native-status', event => {
    const s = event.detail || {};
    const languages = s.languages || [];
    const chosen = $('language').value;
    $('language').innerHTML = '';
    for (const l of languages) $('language').add(new Option(l.name, l.id));
    if (chosen) $('language').value = chosen;
    $('shortcut').value = s.shortcut;
    $('insertion').checked = !!s.insertionEnabled;
    $('status').textContent =
      'Shortcut: ' + (s.shortcut === 'f5' ? 'F5' : 'Ctrl+Alt+Space') + (s.shortcutReady ? ' (ready)' : ' (not registered)') +
      ' · Typing into other programs: ' + (s.insertionEnabled ? 'on' : 'off') +
      ' · ' + (languages.length ? 'Languages: ' + languages.map(l => l.name).join(', ') : 'No Windows speech language is installed: use Windows voice typing.');
  });

  window.addEventListener('murmur-native-speech', event => {
    const e = event.detail || {};
    if (e.type === 'start') { listening = true; say('Listening…'); }
    else if (e.type === 'result' && !e.isFinal) $('interim').textContent = e.transcript;
    else if (e.type === 'result') {
      const t = $('transcript');
      t.value += (t.value && !/\s$/.test(t.value) ? ' ' : '') + e.transcript;
      $('interim').textContent = '';
    }
    else if (e.type === 'error') say(e.message || e.error, true);
    else if (e.type === 'end') {
      listening = false;
      $('interim').textContent = '';
      if ($('state').className !== 'error') say('');
      post({ action: 'workspaceSessionEnded' });
    }
  });

  window.addEventListener('murmur-native-captured', event => {
    const item = document.createElement('li');
    item.textContent = event.detail.text;
    $('captured').prepend(item);
  });

  window.addEventListener('murmur-native-toggle-workspace', () => (listening ? $('stop') : $('start')).click());

  $('start').onclick = () => post({ action: 'startInApp', language: $('language').value || 'en-US' });
  $('stop').onclick = () => post({ action: 'stopInApp' });
  $('cancel').onclick = () => post({ action: 'cancelInApp' });
  $('configure').onclick = () => post({ action: 'configure', language: $('language').value || 'en-US', mode: $('mode').value, dictionary: dictionary() });
  $('shortcut').onchange = () => post({ action: 'setShortcut', shortcut: $('shortcut').value });
  $('insertion').onchange = () => post({ action: 'requestAccessibility' });
  for (const b of document.querySelectorAll('[data-action]')) b.onclick = () => post({ action: b.dataset.action });
  $('save').onclick = () => {
    const link = document.createElement('a');
    link.href = URL.createObjectURL(new Blob([$('transcript').value], { type: 'text/plain' }));
    link.download = 'Murmur ' + new Date().toISOString().slice(0, 10) + '.txt';
    link.click();
  };

  post({ action: 'status' });
})();
