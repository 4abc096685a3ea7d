using Il2Cpp;
using Il2CppFusion;
using Il2CppVehiclePhysics;
using PelriDex;
using StandIn;
using Xunit;

public class TrackingTests
{
    public TrackingTests()
    {
        Game.Start(GameMode.Single);
        Game.Frame();
    }

    [Fact]
    public void Cars_AddedOnSpawnAndToLateSubscribers_RemovedByPruning_PastABrokenHandler()
    {
        var added = new List<nint>();
        var removed = new List<nint>();
        Action<VehicleBase> broken = _ => throw new InvalidOperationException("broken handler");
        Tracking.Cars.Added += broken;
        Tracking.Cars.Added += c => added.Add(c.Pointer);
        Tracking.Cars.Removed += c => removed.Add(c.Pointer);
        var car = Game.Spawn<VehicleBase>();
        // Calling Spawned a second time must not add the car again, as the single entry in added
        // shows.
        car.Spawned();
        Tracking.Cars.Added -= broken;
        Assert.Single(added, car.Pointer);
        Assert.Single(Tracking.Cars.Items, c => c.Pointer == car.Pointer);

        var late = new List<nint>();
        // A subscriber added after the spawn is called at once for each item already tracked.
        Tracking.Cars.Added += c => late.Add(c.Pointer);
        Assert.Contains(car.Pointer, late);

        Game.Destroy(car);
        // Destroying does not remove the car by itself; reading Items next prunes the destroyed
        // entry, and only then does Removed fire, so removed holds the car.
        Assert.Empty(removed);
        Assert.DoesNotContain(Tracking.Cars.Items, c => c.Pointer == car.Pointer);
        Assert.Equal(new[] { car.Pointer }, removed);
    }

    [Fact]
    public void Winches_AddedOnSpawn_RemovedOnceOnDespawnOrDestroy()
    {
        var added = new List<nint>();
        var removed = new List<nint>();
        Tracking.Winches.Added += w => added.Add(w.Pointer);
        Tracking.Winches.Removed += w => removed.Add(w.Pointer);
        var despawned = Game.Spawn<VehicleWinchSystem>();
        var destroyed = Game.Spawn<VehicleWinchSystem>();
        Assert.Equal(new[] { despawned.Pointer, destroyed.Pointer }, added);

        Game.Despawn(despawned);
        // A winch that is despawned and then destroyed is reported as removed once, not twice.
        Game.Destroy(despawned);
        Game.Destroy(destroyed);
        Assert.Equal(new[] { despawned.Pointer, destroyed.Pointer }, removed);
        Assert.Empty(Tracking.Winches.Items);
    }

    [Fact]
    public void Animals_AddedOnAwake_RemovedOnDestroy()
    {
        var removed = new List<nint>();
        Tracking.Animals.Removed += a => removed.Add(a.Pointer);
        var animal = Game.Spawn<AnimalAI_Simple>();
        Assert.Single(Tracking.Animals.Items, a => a.Pointer == animal.Pointer);
        Game.Destroy(animal);
        Assert.Equal(new[] { animal.Pointer }, removed);
    }

    [Fact]
    public void PlayerMoved_FromTeleportAndJack_OncePerPlayerPerFrame_GameListenerKept()
    {
        var moved = new List<int>();
        var game = new List<string>();
        Action<int> broken = _ => throw new InvalidOperationException("broken handler");
        Tracking.PlayerMoved += broken;
        Tracking.PlayerMoved += moved.Add;
        Game.Said += game.Add;

        Game.Teleport(3);
        Game.Jack(3);
        Game.Jack(4);
        // Teleport and jack for player 3 in one frame give one event, and player 4 gives one. The
        // new frame lets player 3 count again, giving 3, 4, 3, while the game's own teleport
        // listener still runs just once.
        Game.Frame();
        Game.Jack(3);
        Game.Said -= game.Add;
        Tracking.PlayerMoved -= broken;
        Tracking.PlayerMoved -= moved.Add;
        Assert.Equal(new[] { 3, 4, 3 }, moved);
        Assert.Equal(new[] { "player 3 teleported" }, game);
    }
}
