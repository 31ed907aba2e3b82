'use strict';
// The OS1 page. It talks to the C# side only through string messages on window.chrome.webview.

const $ = id => document.getElementById(id);
const host = window.chrome.webview;
const post = message => host.postMessage(message);
const split = text => { const i = text.indexOf(':'); return i < 0 ? [text, ''] : [text.slice(0, i), text.slice(i + 1)]; };
let counter = 0;
const newId = prefix => prefix + Date.now().toString(36) + (++counter);

// Name, voice, style and the chosen profile are kept on this computer.
const setup = JSON.parse(localStorage.getItem('os1.setup') || '{}');
const keep = () => localStorage.setItem('os1.setup', JSON.stringify(setup));
const names = { nuri: null, flitz: null };
let keySet = false, speechReady = true;

function notice(text) { $('notice').textContent = text || ''; }

function showStatus() {
  const voices = ['nuri', 'flitz'].map(v => (v === 'nuri' ? 'Weibliche Stimme: ' : 'Männliche Stimme: ') + (names[v] || 'noch kein Name'));
  $('status').textContent = (keySet ? 'OpenAI-Schlüssel eingerichtet. ' : 'Kein OpenAI-Schlüssel hinterlegt. ') + voices.join(' · ') +
    (speechReady ? '' : ' · Keine deutsche Spracherkennung: antworte mit den Knöpfen.');
  $('rename').hidden = !setup.voice;
  $('talkTitle').textContent = setup.voice && names[setup.voice] ? 'Gespräch mit ' + names[setup.voice] : 'Gespräch';
}

const handlers = {};
host.addEventListener('message', event => {
  const [type, rest] = split(String(event.data));
  if (handlers[type]) handlers[type](rest);
});

handlers.liveStatus = value => { keySet = value === '1'; showStatus(); };
handlers.speechStatus = value => { speechReady = value.split(',')[1] === '1'; showStatus(); };
handlers.identityStatus = json => { const s = JSON.parse(json); names[s.voice] = s.name; showStatus(); };

// ---- Spoken prompts ----
let prompt = null;

function speak(kind, done) {
  if (prompt) post('voiceStop');
  const n = String(Date.now() % 1e9 + (++counter));
  prompt = { n, voice: kind.replace(/^(welcome|rename)-/, ''), done };
  post('voiceRead:' + n + ':' + kind);
}

function promptDone(p, ok) { if (p.done) { const done = p.done; p.done = null; done(ok); } }

handlers.voiceIdentity = text => {
  const [n, name] = split(text);
  if (prompt && prompt.n === n) { names[prompt.voice] = name; showStatus(); }
};
handlers.voiceAudio = text => {
  const [n, audio] = split(text);
  if (!prompt || prompt.n !== n) return;
  const p = prompt; prompt = null;
  const player = new Audio('data:audio/wav;base64,' + audio);
  player.onended = player.onerror = () => promptDone(p, true);
  player.play().catch(() => promptDone(p, false));
};
handlers.voiceError = text => {
  const [n, message] = split(text);
  notice(message);
  if (prompt && prompt.n === n) { const p = prompt; prompt = null; promptDone(p, false); }
};

// ---- Spoken answers: the microphone streams 16 kHz 16-bit mono PCM to the recognizer ----
let listening = null, microphone = null;

function listen(kind, answer) {
  stopListening();
  const l = listening = { id: newId('s'), kind, answer, sending: false };
  post('setupListen:' + l.id + ':' + kind + ':stream');
  openMicrophone(l);
}

async function openMicrophone(l) {
  try {
    const stream = await navigator.mediaDevices.getUserMedia({ audio: true });
    if (listening !== l) { stream.getTracks().forEach(t => t.stop()); return; }
    const context = new AudioContext({ sampleRate: 16000 });
    const source = context.createMediaStreamSource(stream);
    const processor = context.createScriptProcessor(1024, 1, 1);
    microphone = { stream, context };
    let pending = [], spoke = false, lastVoice = 0;
    processor.onaudioprocess = event => {
      const input = event.inputBuffer.getChannelData(0);
      let sum = 0;
      for (const s of input) sum += s * s;
      const level = Math.sqrt(sum / input.length);
      $('level').value = Math.min(1, level * 5);
      if (listening !== l || !l.sending) return;
      for (const s of input) pending.push(Math.round(Math.max(-1, Math.min(1, s)) * 32767));
      while (pending.length >= 1600) sendAudio(l, pending.splice(0, 1600));
      const now = performance.now();
      if (level > 0.02) { spoke = true; lastVoice = now; }
      else if (spoke && now - lastVoice > 1000) {
        // About a second of quiet after speech ends the answer.
        if (pending.length) sendAudio(l, pending.splice(0));
        l.sending = false;
        post('setupAudioEnd:' + l.id);
      }
    };
    source.connect(processor);
    processor.connect(context.destination);
  } catch (error) {
    if (listening === l) { stopListening(); notice('Das Mikrofon ist nicht verfügbar. Antworte bitte mit den Knöpfen.'); }
  }
}

// A chunk holds at most 1600 samples, 3200 bytes.
function sendAudio(l, samples) {
  const bytes = new Uint8Array(samples.length * 2);
  const view = new DataView(bytes.buffer);
  samples.forEach((s, i) => view.setInt16(i * 2, s, true));
  let binary = '';
  bytes.forEach(b => { binary += String.fromCharCode(b); });
  post('setupAudio:' + l.id + ':' + btoa(binary));
}

function closeMicrophone() {
  if (microphone) { microphone.stream.getTracks().forEach(t => t.stop()); microphone.context.close(); microphone = null; }
  $('level').value = 0;
}

function stopListening() {
  if (listening) post('setupStop');
  listening = null;
  closeMicrophone();
}

function takeListening(id) {
  if (!listening || listening.id !== id) return null;
  const l = listening; listening = null; closeMicrophone();
  return l;
}

handlers.setupListening = id => { if (listening && listening.id === id) listening.sending = true; };
handlers.setupHeard = text => { const [id, answer] = split(text); const l = takeListening(id); if (l) l.answer(answer); };
handlers.setupRetry = text => {
  const [id, message] = split(text);
  const l = takeListening(id);
  if (!l) return;
  notice(message);
  // After two retries the buttons stay the way to answer.
  if (++retries <= 2) speak(l.kind + '-help', () => listen(l.kind, l.answer));
};
handlers.setupListenError = text => { const [id, message] = split(text); if (takeListening(id)) notice(message); };

// ---- First-run setup ----
let retries = 0;

function step(name, text) {
  ['Name', 'Confirm', 'Voice', 'Style'].forEach(s => { $('step' + s).hidden = s !== name; });
  $('setupPrompt').textContent = text;
  retries = 0;
}

function askName(kind) {
  step('Name', 'Schreib bitte deinen Namen in das Textfeld und wähle Weiter.');
  speak(kind);
  $('name').focus();
}

function askConfirm() {
  step('Confirm', 'Du heißt ' + setup.name + '. Stimmt das? Sag Ja oder Nein.');
  speak('confirm:' + setup.name, () => listen('confirm', answerConfirm));
}

function askChoice(kind, text, answer) {
  step(kind === 'voice' ? 'Voice' : 'Style', text);
  speak(kind, () => listen(kind, answer));
}

function answerConfirm(answer) {
  stopListening();
  if (answer === 'yes') askChoice('voice', 'Welche Stimme möchtest du hören? Weiblich oder männlich?', answerVoice);
  else askName('name');
}

function answerVoice(voice) {
  stopListening();
  setup.voice = voice;
  askChoice('style', 'Soll ich erst einmal zuhören oder mit dir gemeinsam nachdenken?', answerStyle);
}

function answerStyle(style) {
  stopListening();
  setup.style = style;
  step(null, 'Einen Moment, ich stelle mich vor …');
  speak('welcome-' + setup.voice, () => {
    setup.done = true;
    keep();
    $('setup').hidden = true;
    $('talk').hidden = false;
    showStatus();
    startTalk('after-setup', { skipGreeting: true });
  });
}

$('nameNext').onclick = () => {
  const name = $('name').value.trim();
  if (!name) { speak('name-help'); return; }
  setup.name = name;
  askConfirm();
};
$('name').onkeydown = event => { if (event.key === 'Enter') $('nameNext').click(); };
$('stepConfirm').onclick = event => { if (event.target.dataset.answer) answerConfirm(event.target.dataset.answer); };
$('stepVoice').onclick = event => { if (event.target.dataset.answer) answerVoice(event.target.dataset.answer); };
$('stepStyle').onclick = event => { if (event.target.dataset.answer) answerStyle(event.target.dataset.answer); };

// ---- Live talk ----
let talk = null, pause = null, inactivity = null;

function showTalk() {
  const live = !!talk;
  $('start').hidden = live || !!pause;
  ['pause', 'end'].forEach(id => { $(id).hidden = !live; });
  ['inspect', 'private'].forEach(id => { $(id).hidden = !live || !talk.profileId; });
  $('paused').hidden = !pause;
}

function showTurns(history) {
  $('turns').replaceChildren(...history.map(turn => {
    const item = document.createElement('li');
    item.textContent = (turn.role === 'user' ? 'Du: ' : (names[setup.voice] || 'OS1') + ': ') + turn.text;
    return item;
  }));
}

async function startTalk(openingContext, extra) {
  if (talk) return;
  const t = talk = { id: newId('t'), history: [], turn: null, remember: false };
  const offer = { id: t.id, voice: setup.voice, name: setup.name, style: setup.style, openingContext };
  if (setup.profileId && memory && memory.profileId === setup.profileId) {
    offer.profileId = t.profileId = setup.profileId;
    offer.memoryGeneration = memory.generation;
  }
  showTalk();
  try {
    t.peer = new RTCPeerConnection();
    t.stream = await navigator.mediaDevices.getUserMedia({ audio: true });
    t.stream.getTracks().forEach(track => t.peer.addTrack(track, t.stream));
    t.channel = t.peer.createDataChannel('events');
    t.channel.onmessage = event => heard(t, event.data);
    t.peer.ontrack = event => { $('remote').srcObject = event.streams[0]; };
    t.peer.onconnectionstatechange = () => {
      if (talk === t && (t.peer.connectionState === 'failed' || t.peer.connectionState === 'closed')) post('liveClosed:' + t.id);
    };
    await t.peer.setLocalDescription(await t.peer.createOffer());
    await new Promise(done => {
      t.peer.onicegatheringstatechange = () => { if (t.peer.iceGatheringState === 'complete') done(); };
      setTimeout(done, 2000);
    });
    if (talk !== t) return;
    offer.sdp = t.peer.localDescription.sdp;
    post('liveOffer:' + JSON.stringify(Object.assign(offer, extra)));
  } catch (error) {
    notice('Das Gespräch konnte nicht starten. Prüfe Mikrofon und Verbindung.');
    endTalk(t);
  }
}

function endTalk(t) {
  if (!t || talk !== t) return;
  talk = null;
  clearTimeout(inactivity);
  if (t.peer) t.peer.close();
  if (t.stream) t.stream.getTracks().forEach(track => track.stop());
  showTalk();
}

function stillThere(t) {
  clearTimeout(inactivity);
  inactivity = setTimeout(() => { if (talk === t) pauseTalk('inactivity'); }, 180000);
}

handlers.liveAnswer = json => {
  const answer = JSON.parse(json);
  const t = talk;
  if (!t || t.id !== answer.id) return;
  t.remember = answer.rememberConversation;
  t.history = answer.transcript.slice();
  if (answer.assistantName) { names[setup.voice] = answer.assistantName; showStatus(); }
  showTurns(t.history);
  t.peer.setRemoteDescription({ type: 'answer', sdp: answer.sdp }).catch(() => post('liveClosed:' + t.id));
  stillThere(t);
};
handlers.liveEnded = id => { if (talk && talk.id === id) endTalk(talk); };
handlers.liveInvalidate = id => { if (talk && talk.id === id) endTalk(talk); };
handlers.liveError = json => {
  const error = JSON.parse(json);
  notice(error.message);
  if (talk && talk.id === error.id) endTalk(talk);
};

// Transcripts arrive on the data channel; a turn ends when the speaker changes.
function heard(t, data) {
  let event;
  try { event = JSON.parse(data); } catch (error) { return; }
  const role = event.type === 'session.output_transcript.delta' ? 'assistant' : event.type === 'session.input_transcript.delta' ? 'user' : null;
  if (!role || typeof event.delta !== 'string' || talk !== t) return;
  stillThere(t);
  if (t.turn && t.turn.role !== role) finishTurn(t);
  if (!t.turn) t.turn = { role, text: '' };
  t.turn.text += event.delta;
  showTurns(t.history.concat([t.turn]));
  if (role === 'user' && /\b(pause|sei (jetzt |bitte |mal )*still)\b/i.test(t.turn.text)) pauseTalk('spoken');
}

// Keeps the last 24 turns, each at most 2000 characters and 16000 in all, as LiveBridge checks.
function finishTurn(t) {
  const turn = { role: t.turn.role, text: t.turn.text.trim().slice(0, 2000) };
  t.turn = null;
  if (!turn.text) return;
  t.history.push(turn);
  while (t.history.length > 24 || t.history.reduce((sum, x) => sum + x.text.length, 0) > 16000) t.history.shift();
  const remember = /^merk dir\b/i.exec(turn.text);
  if (turn.role === 'user' && remember && t.profileId) {
    const text = turn.text.slice(remember[0].length).replace(/^[\s,:]+/, '').slice(0, 500);
    if (text) post('liveMemoryCommand:' + JSON.stringify({ id: t.id, command: 'draft', text }));
  }
  if (t.remember) post('liveRemember:' + JSON.stringify({ id: t.id, history: t.history }));
}

// ---- Pause: the review runs, the talk ends, and the stored name or Fortsetzen resumes it ----
function pauseTalk(trigger) {
  const t = talk;
  if (!t) return;
  if (t.turn) finishTurn(t);
  pause = { id: t.id, history: t.history.slice(), profileId: t.profileId, wake: newId('w') };
  post('liveReflect:' + JSON.stringify({ id: t.id, trigger, history: pause.history }));
  post('liveEnd:' + t.id);
  endTalk(t);
  post('wakeListen:' + pause.wake + ':' + setup.voice);
  $('pauseText').textContent = 'Pause. Wähle Fortsetzen, wenn du weitersprechen möchtest.';
  showTalk();
}

function resume() {
  if (!pause) return;
  const p = pause;
  pause = null;
  post('wakeStop');
  startTalk('resume', { resumeFrom: p.id, resumeHistory: p.history });
}

function leavePause() {
  if (!pause) return;
  post('reflectionCancel:' + pause.id);
  post('wakeStop');
  pause = null;
  showTalk();
}

handlers.wakeListening = id => {
  if (pause && pause.wake === id) $('pauseText').textContent = 'Pause. Sprich mich mit meinem Namen an oder wähle Fortsetzen.';
};
handlers.wakeHeard = id => { if (pause && pause.wake === id) resume(); };
handlers.wakeError = text => { const [id, message] = split(text); if (pause && pause.wake === id) $('pauseText').textContent = message; };

$('start').onclick = () => startTalk('manual');
$('end').onclick = () => { if (talk) post('liveEnd:' + talk.id); };
$('pause').onclick = () => pauseTalk('button');
$('resume').onclick = resume;
$('leave').onclick = leavePause;
$('inspect').onclick = () => { if (talk) post('liveMemoryCommand:' + JSON.stringify({ id: talk.id, command: 'inspect' })); };
$('private').onclick = () => { if (talk) post('liveMemoryCommand:' + JSON.stringify({ id: talk.id, command: 'private' })); };

// ---- Memories: every change names the generation the last companionState gave ----
let memory = null, draft = null;

function request(action, fields) {
  post('companionRequest:' + JSON.stringify(Object.assign({ id: newId('m'), action, profileId: setup.profileId || null,
    generation: memory && memory.profileId ? memory.generation : 0 }, fields)));
}

function showMemory() {
  const m = memory;
  $('profile').replaceChildren(new Option('– kein Profil –', ''), ...m.profiles.map(p => new Option(p.displayName, p.id)));
  $('profile').value = m.profileId || '';
  $('profileName').value = m.displayName || '';
  $('keepHistory').checked = m.keepHistory;
  $('rememberFacts').checked = m.rememberFacts;
  $('familiarity').value = m.familiarity;
  $('entries').replaceChildren(...m.entries.map(entry => {
    const item = document.createElement('li');
    const text = document.createElement('input');
    text.value = entry.text; text.maxLength = 500;
    const status = document.createElement('select');
    [['open', 'offen'], ['done', 'erledigt'], ['cancelled', 'abgesagt']].forEach(([v, label]) => status.add(new Option(label, v)));
    status.value = entry.status;
    const save = document.createElement('button');
    save.textContent = 'Speichern';
    save.onclick = () => request('save', { entryId: entry.id, kind: entry.kind, text: text.value, status: status.value, validUntilUtc: entry.validUntilUtc });
    const forget = document.createElement('button');
    forget.textContent = 'Vergessen';
    forget.onclick = () => request('forgetEntry', { entryId: entry.id });
    item.append(text, ' ', status, ' ', save, ' ', forget);
    return item;
  }));
}

handlers.companionState = json => {
  const reply = JSON.parse(json);
  $('memoryMessage').textContent = reply.message || '';
  if (!reply.state) return;
  memory = reply.state;
  if (memory.profileId) { setup.profileId = memory.profileId; keep(); }
  else if (setup.profileId && memory.profiles.some(p => p.id === setup.profileId)) { request('get'); }
  else if (setup.profileId) { delete setup.profileId; keep(); }
  showMemory();
};
handlers.memoryForgot = json => {
  $('memoryMessage').textContent = JSON.parse(json).removed ? 'Der ältere Verlauf ist vergessen.' : 'Es gab keinen älteren Verlauf zum Vergessen, oder ein Gespräch läuft noch.';
};
handlers.companionDraft = json => { draft = JSON.parse(json); $('draftText').textContent = draft.text; $('draft').hidden = false; };
handlers.companionPrivacy = json => {
  notice(JSON.parse(json).message);
  $('memories').hidden = false;
  request(setup.profileId ? 'get' : 'profiles');
};

$('memoriesOpen').onclick = () => { $('memories').hidden = false; request(setup.profileId ? 'get' : 'profiles'); };
$('memoriesClose').onclick = () => { $('memories').hidden = true; };
$('profile').onchange = () => {
  setup.profileId = $('profile').value || undefined;
  keep();
  request(setup.profileId ? 'get' : 'profiles');
};
$('create').onclick = () => request('create', { displayName: $('profileName').value });
$('renameProfile').onclick = () => request('rename', { displayName: $('profileName').value });
$('savePreferences').onclick = () => request('preferences', { keepHistory: $('keepHistory').checked,
  rememberFacts: $('rememberFacts').checked, familiarity: $('familiarity').value });
$('addEntry').onclick = () => request('save', { entryId: '', kind: $('entryKind').value, text: $('entryText').value, status: 'open' });
$('forgetHistory').onclick = () => request('forgetHistory');
$('forgetAll').onclick = () => request('forgetAll');
$('importHistory').onclick = () => request('importHistory', { voice: $('legacyVoice').value, name: $('legacyName').value });
$('forgetLegacy').onclick = () => post('memoryForget:' + JSON.stringify({ voice: $('legacyVoice').value, name: $('legacyName').value }));
$('draftSave').onclick = () => {
  if (draft) request('save', { profileId: draft.profileId, entryId: '', kind: 'preference', text: draft.text, status: 'open' });
  draft = null; $('draft').hidden = true;
};
$('draftDrop').onclick = () => { draft = null; $('draft').hidden = true; };

$('key').onclick = () => post('configureApiKey');
$('rename').onclick = () => speak('rename-' + setup.voice);

// ---- Start ----
['liveStatus', 'speechStatus', 'identityStatus:nuri', 'identityStatus:flitz'].forEach(post);
request('profiles');
if (setup.done) { $('talk').hidden = false; showTalk(); }
else { $('setup').hidden = false; askName('name-intro'); }
showStatus();
