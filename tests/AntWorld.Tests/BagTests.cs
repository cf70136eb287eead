/*
 * Checks the ant's bag through a Game fixture. A shared catalogue sets up the items, the starting
 * items and one recipe. Each test then presses keys or clicks slots, or calls the bag directly,
 * and checks what the bag holds and what is on. The first test runs from opening the bag screen,
 * through equipping and joining two items into a third and switching the flashlight on, to reading
 * the saved bag back in a second Game on the same folder. The others check that unknown ids are
 * dropped, that only stacking items repeat, and that a recipe making an unknown item equips
 * instead.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AntWorld.Tests
{
    public class BagTests
    {
        // What there is to carry: a flashlight, and a thorn and silk that make a hook. Prefabs are kept out of the
        // world, under an object that is not active.
        static void Catalogue(Game game)
        {
            // The parent is switched off before any item is put under it, so every item stays
            // inactive and serves only as a template.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            // Kind makes one item of type T under the inactive parent; SetParent with false keeps
            // the item's local transform as made rather than its world position.
            T Kind<T>(string id, string title) where T : Item
            {
                var item = new GameObject(title).AddComponent<T>();
                item.transform.SetParent(prefabs.transform, false);
                item.id = id;
                item.title = title;
                item.icon = Stage.Picture(id);
                return item;
            }
            var light = Kind<Flashlight>("flashlight", "Flashlight");
            // The flashlight gets a Lens child, held in its lens field.
            light.lens = new GameObject("Lens").transform;
            light.lens.SetParent(light.transform, false);
            // The order matters: index 4 below is cotton, the only stacking item, which is why the
            // second test can hold three cottons while a second thorn is dropped.
            game.Bag.catalogue = new Item[]
            {
                light, Kind<Trinket>("thorn", "Thorn"), Kind<Trinket>("silk", "Silk"), Kind<Trinket>("hook", "Hook"),
                Kind<Trinket>("cotton", "Cotton"),
            };
            game.Bag.catalogue[4].stacks = true;
            // These are the ids a bag gets when restored from an empty save, as the second test
            // checks.
            game.Bag.startingItems = new[] { "flashlight", "thorn", "silk" };
            // Thorn then silk make a hook; the third test swaps this for silk then thorn making
            // net, which the catalogue lacks.
            game.Bag.recipes = new[] { new Inventory.Recipe { first = "thorn", second = "silk", makes = "hook" } };
        }

        /// <summary>
        /// First throws when no slot shows the id, so a missing item fails the test at once, not at
        /// a later check.
        /// </summary>
        static InventorySlot Pocket(Game game, string id) => game.BagScreen.slots.First(s => s.Item != null && s.Item.id == id);

        [Fact]
        public void TabOpensTheBagItemsGoOnAndOffJoinAndAreUsedAndTheBagIsKept()
        {
            // This test drives the game by keys and clicks and begins with Start; the tests that
            // only call the bag begin with Build.
            using var game = new Game();
            game.Start(Catalogue);
            var bag = game.Bag;
            var made = new List<string>();
            // Made records each item a recipe produces, so exactly one hook can be expected.
            bag.Made += item => made.Add(item.id);

            game.Press("<Keyboard>/tab");
            // Running frames lets the screen finish opening before its alpha is read as fully
            // shown.
            game.Frames(1f);
            Assert.True(game.BagScreen.IsOpen);
            Assert.Equal(1f, game.BagScreen.group.alpha);
            // Four slots: the three starting items in catalogue order, then an empty slot with a
            // blank title.
            Assert.Equal(new[] { "Flashlight", "Thorn", "Silk", "" }, game.BagScreen.slots.Select(s => s.title.text));

            // A click on a slot puts its item on and shows its mark; a second click on the same
            // slot takes it off, leaving the empty string.
            game.Click(Pocket(game, "thorn").gameObject);
            Assert.Equal("thorn", bag.EquippedId);
            Assert.True(Pocket(game, "thorn").equippedMark.activeSelf);
            game.Click(Pocket(game, "thorn").gameObject);
            Assert.Equal("", bag.EquippedId);

            // With thorn on, clicking silk joins them: both leave the bag, a hook is added after
            // the flashlight, is put on, and its icon is scaled above 1.
            game.Click(Pocket(game, "thorn").gameObject);
            game.Click(Pocket(game, "silk").gameObject);
            Assert.Equal(new[] { "hook" }, made);
            Assert.Equal(new[] { "flashlight", "hook" }, bag.ItemIds());
            Assert.Equal("hook", bag.EquippedId);
            Assert.True(Pocket(game, "hook").icon.rectTransform.localScale.x > 1f);

            // The flashlight on, the bag shut: the mouse button, with nothing in reach, switches it on.
            game.Click(Pocket(game, "flashlight").gameObject);
            // Tab again closes the screen and returns the flow to play, so the left button goes to
            // the equipped flashlight.
            game.Press("<Keyboard>/tab");
            Assert.False(game.BagScreen.IsOpen);
            Assert.True(game.Flow.IsPlaying);
            game.Press("<Mouse>/leftButton");
            Assert.True(((Flashlight)bag.Equipped).IsOn);

            // Saved on the way to the menu; the next run has the same bag, the flashlight on.
            game.Press("<Keyboard>/escape");
            // A second Game on the first one's folder reads the save written when escape was
            // pressed; Build is enough, as only the restored bag is checked.
            using var again = new Game(game.Folder);
            again.Build(Catalogue);
            Assert.Equal(new[] { "flashlight", "hook" }, again.Bag.ItemIds());
            Assert.Equal("flashlight", again.Bag.EquippedId);
            Assert.Empty(game.Errors);
        }

        [Fact]
        public void RestoreAndGiveKeepOnlyWhatTheCatalogueHasAndOneOfWhatDoesNotStack()
        {
            using var game = new Game();
            game.Build(Catalogue);
            var bag = game.Bag;

            // Traced: gone is not in the catalogue and is dropped, the second thorn is dropped
            // since thorn does not stack, and both cottons stay; silk is asked to be on but is not
            // held, so nothing is on.
            bag.Restore(new[] { "thorn", "gone", "thorn", "cotton", "cotton" }, "silk");
            Assert.Equal(new[] { "thorn", "cotton", "cotton" }, bag.ItemIds());
            Assert.Equal("", bag.EquippedId);
            // Give refuses a second thorn and an unknown id, but a cotton stacks to a third.
            Assert.False(bag.Give("thorn"));
            Assert.False(bag.Give("gone"));
            Assert.True(bag.Give("cotton"));
            Assert.Equal(3, bag.Count("cotton"));

            // The last of what is on taken away takes it off; an empty save starts with what a new game has.
            bag.Equip(bag.Kind("thorn"));
            // Take reports true for the one thorn and false once none is left.
            Assert.True(bag.Take("thorn"));
            Assert.Equal("", bag.EquippedId);
            Assert.False(bag.Take("thorn"));
            // An empty list restores the starting items.
            bag.Restore(new string[0], "");
            Assert.Equal(new[] { "flashlight", "thorn", "silk" }, bag.ItemIds());
            Assert.Empty(game.Errors);
        }

        [Fact]
        public void ARecipeMakingWhatTheCatalogueLacksPutsTheItemOnInstead()
        {
            using var game = new Game();
            // The lambda runs the shared catalogue, then replaces its recipe with one whose result
            // is not in the catalogue.
            game.Build(g =>
            {
                Catalogue(g);
                g.Bag.recipes = new[] { new Inventory.Recipe { first = "silk", second = "thorn", makes = "net" } };
            });
            var bag = game.Bag;
            // JoinsWith finds nothing for silk with thorn on, so clicking silk just puts silk on
            // and both stay held.
            bag.Click(bag.Kind("thorn"));
            Assert.Null(bag.JoinsWith(bag.Kind("silk")));
            bag.Click(bag.Kind("silk"));
            Assert.Equal("silk", bag.EquippedId);
            Assert.Equal(new[] { "flashlight", "thorn", "silk" }, bag.ItemIds());
            // Cotton is in the catalogue but not in the bag; clicking it leaves silk on.
            bag.Click(bag.Kind("cotton"));
            Assert.Equal("silk", bag.EquippedId);
            Assert.Empty(game.Errors);
        }

        [Fact]
        public void TakingFromTheBagAsACompanionMakesThePlayerTheAntAndSaysSo()
        {
            using var game = new Game();
            // Setting party.roll to 1 puts Roll in the party from the start, so key 2 can select
            // him.
            game.Start(g => { Catalogue(g); g.Story["party.roll"] = 1; });
            game.Press("<Keyboard>/2");
            Assert.Same(game.Roll, game.Party.Selected);

            game.Press("<Keyboard>/tab");
            game.Frames(1f);
            // With Roll selected, the open bag has the camera on the ant's target.
            Assert.Same(game.Ant.cameraTarget, game.View.target);
            // Using a slot as Roll selects the ant, puts thorn on and shows the flow's
            // bagIsTheAnts text as the tip.
            game.Click(Pocket(game, "thorn").gameObject);
            Assert.Same(game.Ant, game.Party.Selected);
            Assert.Equal("thorn", game.Bag.EquippedId);
            Assert.Equal(game.Flow.bagIsTheAnts, game.Hud.tip.text);
            Assert.Empty(game.Errors);
        }
    }
}
