// Stand-in for the game client (net.minecraft.client.main.Main), used only for local runs and tests:
// checks the folders its arguments name, logs who joined where, exits 0.
package net.minecraft.client.main;

import java.nio.file.*;
import java.util.HashMap;
import java.util.Map;

public class Main {
    public static void main(String[] a) throws Exception {
        Map<String, String> o = new HashMap<>();
        for (int i = 0; i < a.length; i++)
            if (a[i].startsWith("--")) o.put(a[i].substring(2), i + 1 < a.length && !a[i + 1].startsWith("--") ? a[++i] : "");
        Path game = Paths.get(o.getOrDefault("gameDir", "."));
        if (!Files.isDirectory(game)) fail("game directory not found: " + game);
        String idx = o.get("assetIndex"), assets = o.get("assetsDir");
        if (idx == null || assets == null || !Files.isRegularFile(Paths.get(assets, "indexes", idx + ".json")))
            fail("asset index not found: " + assets + "/indexes/" + idx + ".json");
        String server = o.containsKey("quickPlayMultiplayer") ? o.get("quickPlayMultiplayer")
                : o.containsKey("server") ? o.get("server") + ":" + o.getOrDefault("port", "25565") : "-";
        String line = "[Game] user=" + o.get("username") + " uuid=" + o.get("uuid") + " version=" + o.get("version") + " server=" + server;
        Path logs = Files.createDirectories(game.resolve("logs"));
        Files.writeString(logs.resolve("latest.log"), line + "\n", StandardOpenOption.CREATE, StandardOpenOption.APPEND);
        System.out.println(line);
    }

    static void fail(String m) {
        System.err.println("[Game] " + m);
        System.exit(1);
    }
}
