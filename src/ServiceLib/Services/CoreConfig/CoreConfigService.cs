/*
 * Builds the core's JSON config for one node: local inbounds, the node's outbounds (or a policy
 * group's), routing, the clash API controller, and DNS from VeloDnsConfig; WriteClientConfig
 * serializes the result to the config folder. Inbounds and routing read the shared Config, while
 * outbounds depend only on the node. Routing refers to outbounds only by ProxyTag and DirectTag,
 * so GenOutbounds must always produce outbounds under both tags.
 */
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Core;
using ServiceLib.Models.Entities;

namespace ServiceLib.Services.CoreConfig;

/// <summary>
/// Builds the core config from the settings and the default server, one method a section, so that
/// other sections (DNS, groups) join beside them.
/// </summary>
public class CoreConfigService
{
    /// <summary>
    /// Routing's final and rules name these tags; the group builder also puts its top outbound
    /// under ProxyTag.
    /// </summary>
    public const string ProxyTag = "proxy";
    public const string DirectTag = "direct";

    private readonly Config _config;

    public CoreConfigService(Config config)
    {
        _config = config;
    }

    /// <summary>The config that runs the node as the default server.</summary>
    public CoreRootConfig GenerateClientConfig(ProfileItem node)
    {
        var root = new CoreRootConfig();
        GenInbounds(root);
        GenOutbounds(root, node);
        GenRouting(root);
        GenExperimental(root);
        // DNS is built only from VeloDnsItem, not from the node, so it is the same for every
        // server.
        root.dns = VeloDnsConfig.Build(_config.VeloDnsItem);
        return root;
    }

    /// <summary>Writes the node's config into the config folder; returns the file's path.</summary>
    public async Task<string> WriteClientConfig(ProfileItem node)
    {
        var path = Utils.GetConfigPath(Global.CoreConfigFileName);
        // The config file is overwritten on every call, so only the latest node's config stays on
        // disk.
        await File.WriteAllTextAsync(path, JsonUtils.Serialize(GenerateClientConfig(node)));
        return path;
    }

    private void GenInbounds(CoreRootConfig root)
    {
        root.inbounds.Add(new CoreInbound
        {
            type = "mixed",
            tag = "mixed-in",
            listen = Global.Loopback,
            listen_port = _config.InItem.LocalPort + (int)EInboundProtocol.socks,
        });
        // The TUN inbound is added only when enabled; auto_route makes the core install the system
        // routes through its fixed /30 address.
        if (_config.TunModeItem.EnableTun)
        {
            root.inbounds.Add(new CoreInbound
            {
                type = "tun",
                tag = "tun-in",
                address = ["172.18.0.1/30"],
                auto_route = true,
            });
        }
    }

    private static void GenOutbounds(CoreRootConfig root, ProfileItem node)
    {
        if (node.ConfigType == EConfigType.PolicyGroup)
        {
            // GenServerOutbound is passed in so each group member is written the same way as a
            // single node.
            root.outbounds.AddRange(VeloGroupConfig.GenGroupOutbounds(node, ProxyTag, GenServerOutbound));
        }
        else
        {
            root.outbounds.Add(GenServerOutbound(node, ProxyTag));
        }
        // Added in both branches, so DirectTag always exists for the direct and bypass-LAN rules.
        root.outbounds.Add(new CoreOutbound { type = "direct", tag = DirectTag });
    }

    /// <summary>
    /// Only address, port and uuid are taken from the node, under the vless type.
    /// </summary>
    private static CoreOutbound GenServerOutbound(ProfileItem node, string tag)
    {
        return new CoreOutbound
        {
            type = "vless",
            tag = tag,
            server = node.Address,
            server_port = node.Port,
            uuid = node.Id,
        };
    }

    private void GenRouting(CoreRootConfig root)
    {
        // Any id other than the two known ones, null included, falls to the default, sending all
        // traffic through the proxy.
        switch (_config.RoutingBasicItem.RoutingIndexId)
        {
            case Global.RoutingDirectId:
                root.route.final = DirectTag;
                break;

            case Global.RoutingBypassLanId:
                // Private IPs go direct; everything else reaches final, the proxy.
                root.route.rules = [new CoreRouteRule { ip_is_private = true, outbound = DirectTag }];
                root.route.final = ProxyTag;
                break;

            default:
                root.route.final = ProxyTag;
                break;
        }
    }

    private static void GenExperimental(CoreRootConfig root)
    {
        // The API port comes from AppManager, and the controller listens on loopback only.
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.api);
        root.experimental = new CoreExperimental
        {
            clash_api = new CoreClashApi { external_controller = $"{Global.Loopback}:{port}" },
        };
    }
}
