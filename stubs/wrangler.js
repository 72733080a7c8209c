// A stand-in for Wrangler, Cloudflare's command-line tool, together with the Cloudflare account
// behind it, which can't be reached from this machine. It knows only the three calls that
// Cloudflare.Run makes:
//   login --scopes ... --use-keyring                  records a sign-in for CLOUDFLARE_ACCOUNT_ID;
//   pages deployment list --project-name P --json     prints P's deployments as a JSON array;
//   pages deploy DIR --project-name P --branch B ...  replaces the folder P beside this script
//                                                     with a copy of DIR and records a deployment.
// List and deploy fail without a sign-in. Sign-ins and deployments are kept in
// wrangler-state.json beside this script; stubs/HostingStandIn.cs serves the folder P at
// https://P.pages.dev/.
'use strict';
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const stateFile = path.join(__dirname, 'wrangler-state.json');
const state = fs.existsSync(stateFile) ? JSON.parse(fs.readFileSync(stateFile, 'utf8')) : { accounts: [], deployments: {} };
const args = process.argv.slice(2);
const account = process.env.CLOUDFLARE_ACCOUNT_ID;

function option(name) {
    const index = args.indexOf(name);
    return index < 0 ? undefined : args[index + 1];
}

function fail(message) {
    console.error('✘ [ERROR] ' + message);
    process.exit(1);
}

function save() {
    fs.writeFileSync(stateFile, JSON.stringify(state, null, 2));
}

if (args[0] === 'login') {
    if (!account) fail('CLOUDFLARE_ACCOUNT_ID is not set.');
    if (!state.accounts.includes(account)) state.accounts.push(account);
    save();
    console.log('Successfully logged in.');
} else if (args[0] === 'pages') {
    if (!account || !state.accounts.includes(account)) fail('Not logged in. Run `wrangler login` first.');
    const project = option('--project-name');
    if (!project) fail('Missing --project-name.');
    const deployments = state.deployments[project] || [];
    if (args[1] === 'deployment' && args[2] === 'list' && args.includes('--json')) {
        console.log(JSON.stringify(deployments));
    } else if (args[1] === 'deploy' && args[2] && fs.existsSync(args[2])) {
        const target = path.join(__dirname, project);
        fs.rmSync(target, { recursive: true, force: true });
        fs.cpSync(args[2], target, { recursive: true });
        deployments.unshift({ id: crypto.randomUUID(), environment: 'production', branch: option('--branch'), created_on: new Date().toISOString() });
        state.deployments[project] = deployments;
        save();
        console.log('Deployment complete: https://' + project + '.pages.dev');
    } else {
        fail('Unknown pages command: ' + args.join(' '));
    }
} else {
    fail('Unknown command: ' + args.join(' '));
}
