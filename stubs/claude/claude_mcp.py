# `claude mcp list|add|remove` for the Claude Code CLI stand-in (stubs/claude/claude): what
# McpService runs. Servers are kept per working directory (the project) in
# $HOME/.claude/stub-mcp.json, as the real CLI keeps local-scope servers per project.
#   claude mcp list                                      "name: target (transport)" per server
#   claude mcp add --transport stdio NAME [--env K=V]... -- CMD [ARGS...]
#   claude mcp add --transport http|sse NAME URL [--header "K: V"]...
#   claude mcp remove NAME
import json, os, sys

STORE = os.path.join(os.path.expanduser("~"), ".claude", "stub-mcp.json")
VALUED = {"--transport": "transport", "-t": "transport", "--env": "env", "-e": "env",
          "--header": "header", "-H": "header", "--scope": "scope", "-s": "scope"}


def load():
    try:
        with open(STORE) as f:
            return json.load(f)
    except (OSError, ValueError):
        return {}


def save(data):
    os.makedirs(os.path.dirname(STORE), exist_ok=True)
    with open(STORE, "w") as f:
        json.dump(data, f, indent=2)


def add(args):
    opts = {"transport": "stdio", "env": [], "header": [], "scope": "local"}
    positional, i = [], 0
    while i < len(args):
        a = args[i]
        if a == "--":
            positional += args[i + 1:]
            break
        if a in VALUED and i + 1 < len(args):
            key = VALUED[a]
            if isinstance(opts[key], list):
                opts[key].append(args[i + 1])
            else:
                opts[key] = args[i + 1]
            i += 2
            continue
        positional.append(a)
        i += 1
    if len(positional) < 2:
        print("error: missing required argument 'name' or 'commandOrUrl'", file=sys.stderr)
        return 1
    name, target, rest = positional[0], positional[1], positional[2:]
    data = load()
    servers = data.setdefault(os.getcwd(), {})
    if name in servers:
        print(f"MCP server {name} already exists in local config", file=sys.stderr)
        return 1
    if opts["transport"] == "stdio":
        env = dict(e.split("=", 1) for e in opts["env"] if "=" in e)
        servers[name] = {"type": "stdio", "command": target, "args": rest, "env": env}
    elif opts["transport"] in ("http", "sse"):
        headers = dict((h.split(":", 1)[0].strip(), h.split(":", 1)[1].strip()) for h in opts["header"] if ":" in h)
        servers[name] = {"type": opts["transport"], "url": target, "headers": headers}
    else:
        print(f"error: invalid transport type: {opts['transport']}", file=sys.stderr)
        return 1
    save(data)
    print(f"Added {opts['transport']} MCP server {name} to local config")
    return 0


def remove(args):
    name = next((a for a in args if not a.startswith("-")), None)
    data = load()
    servers = data.get(os.getcwd(), {})
    if name not in servers:
        print(f"No MCP server found with name: {name}", file=sys.stderr)
        return 1
    del servers[name]
    save(data)
    print(f"Removed MCP server {name} from local config")
    return 0


def show_list():
    servers = load().get(os.getcwd(), {})
    if not servers:
        print("No MCP servers configured. Use `claude mcp add` to add a server.")
        return 0
    for name, s in servers.items():
        target = s.get("url") or " ".join([s.get("command", "")] + s.get("args", []))
        print(f"{name}: {target} ({s['type']})")
    return 0


def main(args):
    if args[:1] == ["list"]:
        return show_list()
    if args[:1] == ["add"]:
        return add(args[1:])
    if args[:1] == ["remove"]:
        return remove(args[1:])
    print("claude stand-in: only `mcp list|add|remove` are served", file=sys.stderr)
    return 2
