/*
 * Repeats loading and validating a catalog until it succeeds or retry returns false, and passes
 * only a validated catalog to ready.
 */
using System;
using System.Threading.Tasks;

namespace SyroVel {
  public static class StartupFlow {
    public static async Task<bool> Run(Func<Task<Catalog>> load,
        Action<Catalog> ready, Func<bool> retry) {
      Catalog fresh;
      for (;;) {
        try {
          fresh = await load();
          Core.Validate(fresh);
          break;
        } catch (Exception e) {
          Core.Log("startup sync: " + e.Message);
          if (!retry()) return false;
        }
      }
      // Called outside the try, so an exception from ready propagates to the caller instead of
      // causing a retry.
      ready(fresh);
      return true;
    }
  }
}
