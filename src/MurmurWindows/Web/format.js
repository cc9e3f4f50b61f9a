// Formats dictated words before they are typed into another program. It touches no page element,
// so the host can run it on its own. A dictionary entry is {from, to} (say "from", get "to") or a
// word, which keeps that spelling whatever case it was heard in.
(function (root) {
  function escape(text) {
    return text.replace(/[.*+?^${}()|[\]\\]/g, '\\$&');
  }

  root.murmurFormat = function (words, dictionary, language) {
    let text = String(words || '').replace(/\s+/g, ' ').trim();
    if (!text) return '';
    for (const entry of Array.isArray(dictionary) ? dictionary : []) {
      const from = typeof entry === 'string' ? entry : entry && entry.from;
      const to = typeof entry === 'string' ? entry : entry && entry.to;
      if (!from || typeof to !== 'string') continue;
      text = text.replace(new RegExp('(^|[^\\w])' + escape(from) + '(?![\\w])', 'gi'), (match, before) => before + to);
    }
    // A capital at the start and after each sentence's end.
    text = text.replace(/(^|[.!?]\s+)(\p{Ll})/gu, (match, before, letter) => before + letter.toLocaleUpperCase(language || undefined));
    return /[.!?]$/.test(text) ? text : text + '.';
  };
})(typeof window !== 'undefined' ? window : globalThis);
