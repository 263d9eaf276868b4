// Stand-in for the Fabric loader library, used only for local runs and tests: hands over to the game stand-in.
package net.fabricmc.loader.impl.launch.knot;

public class KnotClient {
    public static void main(String[] a) throws Exception {
        System.out.println("[Fabric] loader stand-in starting the game");
        Class.forName("net.minecraft.client.main.Main").getMethod("main", String[].class).invoke(null, (Object) a);
    }
}
