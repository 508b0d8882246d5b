// `claude mcp list|add|remove` for the Claude Code CLI stand-in (stubs/claude/claude): what
// McpService runs. Servers are kept per working directory (the project) in
// $HOME/.claude/stub-mcp.json, as the real CLI keeps local-scope servers per project.
//   claude mcp list                                      "name: target (transport)" per server
//   claude mcp add --transport stdio NAME [--env K=V]... -- CMD [ARGS...]
//   claude mcp add --transport http|sse NAME URL [--header "K: V"]...
//   claude mcp remove NAME
const fs = require("fs"), os = require("os"), path = require("path");

const store = () => path.join(os.homedir(), ".claude", "stub-mcp.json");
const valued = { "--transport": "transport", "-t": "transport", "--env": "env", "-e": "env",
  "--header": "header", "-H": "header", "--scope": "scope", "-s": "scope" };

const load = () => { try { return JSON.parse(fs.readFileSync(store(), "utf8")); } catch { return {}; } };
const save = data => {
  fs.mkdirSync(path.dirname(store()), { recursive: true });
  fs.writeFileSync(store(), JSON.stringify(data, null, 2));
};

function add(args) {
  const opts = { transport: "stdio", env: [], header: [], scope: "local" };
  const positional = [];
  for (let i = 0; i < args.length; i++) {
    if (args[i] === "--") { positional.push(...args.slice(i + 1)); break; }
    const key = valued[args[i]];
    if (key && i + 1 < args.length) {
      if (Array.isArray(opts[key])) opts[key].push(args[i + 1]); else opts[key] = args[i + 1];
      i++;
      continue;
    }
    positional.push(args[i]);
  }
  if (positional.length < 2) { console.error("error: missing required argument 'name' or 'commandOrUrl'"); return 1; }
  const [name, target, ...rest] = positional;
  const data = load();
  const servers = data[process.cwd()] ??= {};
  if (servers[name]) { console.error(`MCP server ${name} already exists in local config`); return 1; }
  const pairs = (list, sep) => Object.fromEntries(list.filter(e => e.includes(sep))
    .map(e => [e.slice(0, e.indexOf(sep)).trim(), e.slice(e.indexOf(sep) + 1).trim()]));
  if (opts.transport === "stdio") servers[name] = { type: "stdio", command: target, args: rest, env: pairs(opts.env, "=") };
  else if (opts.transport === "http" || opts.transport === "sse") servers[name] = { type: opts.transport, url: target, headers: pairs(opts.header, ":") };
  else { console.error(`error: invalid transport type: ${opts.transport}`); return 1; }
  save(data);
  console.log(`Added ${opts.transport} MCP server ${name} to local config`);
  return 0;
}

function remove(args) {
  const name = args.find(a => !a.startsWith("-"));
  const data = load();
  const servers = data[process.cwd()] ?? {};
  if (!name || !servers[name]) { console.error(`No MCP server found with name: ${name}`); return 1; }
  delete servers[name];
  save(data);
  console.log(`Removed MCP server ${name} from local config`);
  return 0;
}

function list() {
  const servers = load()[process.cwd()] ?? {};
  const names = Object.keys(servers);
  if (names.length === 0) { console.log("No MCP servers configured. Use `claude mcp add` to add a server."); return 0; }
  for (const name of names) {
    const s = servers[name];
    console.log(`${name}: ${s.url ?? [s.command, ...s.args].join(" ")} (${s.type})`);
  }
  return 0;
}

module.exports = args => {
  if (args[0] === "list") return list();
  if (args[0] === "add") return add(args.slice(1));
  if (args[0] === "remove") return remove(args.slice(1));
  console.error("claude stand-in: only `mcp list|add|remove` are served");
  return 2;
};
