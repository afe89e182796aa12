// Stand-in for Office 365 on this machine (the real sign-in and mail servers can't be reached).
// It plays the sign-in service and the SMTP server that the back end talks to:
//  - GET  /{tenant}/oauth2/v2.0/authorize redirects back to redirect_uri with a new code and the state;
//  - POST /{tenant}/oauth2/v2.0/token exchanges a code or refresh token it issued for a signed JWT
//    access token (claims upn and name) and a new refresh token; anything else gets an error JSON;
//  - SMTP accepts PLAIN/LOGIN for the users it is given and XOAUTH2 for access tokens it issued,
//    refuses others with 535, and writes each received message to the mail folder as .eml.
// Settings, as arguments (--name value) or environment variables:
//   --http-port / O365_STUB_HTTP_PORT (5081), --smtp-port / O365_STUB_SMTP_PORT (2525),
//   --mail-dir / O365_STUB_MAIL_DIR (./mail), --users / O365_STUB_USERS ("user:password,..."),
//   --default-user / O365_STUB_DEFAULT_USER (who signs in when no login_hint is given).
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');
const { SMTPServer } = require('smtp-server');

function setting(name, env, fallback) {
    const i = process.argv.indexOf('--' + name);
    if (i >= 0 && i + 1 < process.argv.length) return process.argv[i + 1];
    return process.env[env] || fallback;
}

const httpPort = Number(setting('http-port', 'O365_STUB_HTTP_PORT', '5081'));
const smtpPort = Number(setting('smtp-port', 'O365_STUB_SMTP_PORT', '2525'));
const mailDir = path.resolve(setting('mail-dir', 'O365_STUB_MAIL_DIR', 'mail'));
const defaultUser = setting('default-user', 'O365_STUB_DEFAULT_USER', 'user@localhost');
const users = new Map(setting('users', 'O365_STUB_USERS', '').split(',').filter(u => u.includes(':'))
    .map(u => [u.slice(0, u.indexOf(':')).toLowerCase(), u.slice(u.indexOf(':') + 1)]));
const secret = crypto.randomBytes(32);
const tokenLifetime = 3600;

const codes = new Map();         // code -> { upn, clientId }
const refreshTokens = new Map(); // refresh token -> { upn, clientId }
const accessTokens = new Map();  // access token -> { upn, expires }

fs.mkdirSync(mailDir, { recursive: true });

function base64url(data) {
    return Buffer.from(data).toString('base64').replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
}

function issueTokens(upn, clientId) {
    const now = Math.floor(Date.now() / 1000);
    const header = base64url(JSON.stringify({ alg: 'HS256', typ: 'JWT' }));
    const payload = base64url(JSON.stringify({ aud: clientId, iat: now, exp: now + tokenLifetime, upn, name: upn.split('@')[0] }));
    const signature = base64url(crypto.createHmac('sha256', secret).update(header + '.' + payload).digest());
    const accessToken = header + '.' + payload + '.' + signature;
    const refreshToken = crypto.randomBytes(24).toString('hex');
    accessTokens.set(accessToken, { upn, expires: (now + tokenLifetime) * 1000 });
    refreshTokens.set(refreshToken, { upn, clientId });
    return { token_type: 'Bearer', scope: 'SMTP.Send offline_access', expires_in: tokenLifetime, ext_expires_in: tokenLifetime, access_token: accessToken, refresh_token: refreshToken };
}

function answer(res, status, body) {
    res.writeHead(status, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(body));
}

const web = http.createServer((req, res) => {
    const url = new URL(req.url, 'http://127.0.0.1');
    if (req.method === 'GET' && /^\/[^/]+\/oauth2\/v2\.0\/authorize$/.test(url.pathname)) {
        const redirect = url.searchParams.get('redirect_uri');
        if (!redirect || !url.searchParams.get('client_id'))
            return answer(res, 400, { error: 'invalid_request', error_description: 'client_id and redirect_uri are required' });
        const code = crypto.randomBytes(16).toString('hex');
        codes.set(code, { upn: url.searchParams.get('login_hint') || defaultUser, clientId: url.searchParams.get('client_id') });
        const target = new URL(redirect);
        target.searchParams.set('code', code);
        target.searchParams.set('state', url.searchParams.get('state') || '');
        res.writeHead(302, { Location: target.toString() });
        return res.end();
    }
    if (req.method === 'POST' && /^\/[^/]+\/oauth2\/v2\.0\/token$/.test(url.pathname)) {
        let body = '';
        req.on('data', chunk => body += chunk);
        req.on('end', () => {
            const form = new URLSearchParams(body);
            const grant = form.get('grant_type');
            const store = grant === 'authorization_code' ? codes : grant === 'refresh_token' ? refreshTokens : null;
            const value = grant === 'authorization_code' ? form.get('code') : form.get('refresh_token');
            const issued = store && store.get(value);
            if (!issued || issued.clientId !== form.get('client_id'))
                return answer(res, 400, { error: 'invalid_grant', error_description: 'The ' + (grant || 'grant') + ' was not issued here or is used up.' });
            if (store === codes) codes.delete(value);
            answer(res, 200, issueTokens(issued.upn, issued.clientId));
        });
        return;
    }
    answer(res, 404, { error: 'not_found' });
});

const smtp = new SMTPServer({
    authMethods: ['PLAIN', 'LOGIN', 'XOAUTH2'],
    allowInsecureAuth: true,
    disabledCommands: ['STARTTLS'],
    logger: false,
    onAuth(auth, session, callback) {
        const name = (auth.username || '').toLowerCase();
        if (auth.method === 'XOAUTH2') {
            const token = accessTokens.get(auth.accessToken);
            if (token && token.expires > Date.now() && token.upn.toLowerCase() === name)
                return callback(null, { user: token.upn });
        } else if (users.has(name) && users.get(name) === auth.password) {
            return callback(null, { user: auth.username });
        }
        callback(new Error('5.7.3 Authentication unsuccessful'));
    },
    onData(stream, session, callback) {
        const envelope = 'X-Envelope-From: ' + (session.envelope.mailFrom ? session.envelope.mailFrom.address : '') + '\r\n' +
            'X-Envelope-To: ' + session.envelope.rcptTo.map(r => r.address).join(', ') + '\r\n';
        const chunks = [Buffer.from(envelope)];
        stream.on('data', chunk => chunks.push(chunk));
        stream.on('end', () => {
            const file = path.join(mailDir, Date.now() + '-' + crypto.randomBytes(4).toString('hex') + '.eml');
            fs.writeFile(file, Buffer.concat(chunks), callback);
        });
    }
});

web.listen(httpPort, '127.0.0.1', () => console.log('sign-in on http://127.0.0.1:' + httpPort));
smtp.listen(smtpPort, '127.0.0.1', () => console.log('SMTP on 127.0.0.1:' + smtpPort + ', mail in ' + mailDir));
