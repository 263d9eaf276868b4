// Stand-in for the NeoForge loader library, used only for local runs and tests: drops the --fml.* arguments
// and hands over to the game stand-in.
package cpw.mods.bootstraplauncher;

import java.util.ArrayList;
import java.util.List;

public class BootstrapLauncher {
    public static void main(String[] a) throws Exception {
        List<String> rest = new ArrayList<>();
        for (int i = 0; i < a.length; i++) {
            if (a[i].startsWith("--fml.")) i++;
            else rest.add(a[i]);
        }
        System.out.println("[NeoForge] loader stand-in starting the game");
        Class.forName("net.minecraft.client.main.Main").getMethod("main", String[].class).invoke(null, (Object) rest.toArray(new String[0]));
    }
}
