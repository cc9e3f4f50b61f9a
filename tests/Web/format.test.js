// murmurFormat's rules, as the host calls it for words dictated into another program.
const test = require('node:test');
const assert = require('node:assert');
globalThis.window = globalThis;
require('../../src/MurmurWindows/Web/format.js');

test('capitalises each sentence and ends with a full stop', () => {
  assert.strictEqual(window.murmurFormat('hello there. how are  you', [], 'en-US'), 'Hello there. How are you.');
  assert.strictEqual(window.murmurFormat('is it done?', [], 'en-US'), 'Is it done?');
  assert.strictEqual(window.murmurFormat('   ', [], 'en-US'), '');
});

test('applies dictionary entries as whole words, and keeps a word as spelled', () => {
  const dictionary = [{ from: 'murmur app', to: 'Murmur' }, 'iPhone', { from: 'cat', to: 'dog' }];
  assert.strictEqual(window.murmurFormat('open the murmur app on my iphone and the category cat', dictionary, 'en-US'),
    'Open the Murmur on my iPhone and the category dog.');
});

test('treats entries that are not text as plain words', () => {
  assert.strictEqual(window.murmurFormat('a.b (c)', [{ from: '(c)', to: 'copyright' }, null, { from: 'x' }], 'en-US'), 'A.b copyright.');
});
