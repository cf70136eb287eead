/*
 * Poses the glider on the sill to match the story's marks, and turns its wings. Show reads the
 * marks: "landed" moves it to landedAt and shows it wrecked; otherwise each part appears once its
 * site mark is set, ghosts mark unfitted parts while the design is known and the stage is 0, and
 * the "glider" stage picks the wing pose. Show runs at Start and again on every Restored and
 * Changed event of the story. Wing turns each wing from a rest rotation learned once, Wings eases
 * between two poses over time, and callers set Flying so that Show does not override such an
 * animation.
 */
using System.Collections;
using UnityEngine;

namespace AntWorld
{

	public class Glider : MonoBehaviour
	{
		public Story story;

		
		[Header("Its parts")]
		public GameObject body, brace, nose, silk, thorn;
		[Tooltip("The right wing's leaf as it is after the ending: torn. Hidden until then.")]
		public GameObject tornLeaf;
		[Tooltip("The right wing's leaf as it is after the ending: torn. Hidden until then.")]
		public GameObject wholeLeaf;

		
		[Tooltip("The two wings: each turns about its root (its pivot). Left (the rust leaf), right (the orange one).")]
		public Transform[] wings = new Transform[2];
		[Tooltip("How each wing's pivot is turned as it was built (left, right): every way of sitting is a turn from this.")]
		public Quaternion[] wingRest = new Quaternion[0];
		/// <summary>
		/// Rest turns of the wings: from wingRest where given, else the wing's localRotation at the
		/// first Learn, else identity.
		/// </summary>
		Quaternion[] _wingRest;
		bool _learned;
		void Learn ()
		{
			// Runs once; it must run before any pose is applied, because after that a wing's
			// localRotation already includes a pose and would be learned as rest.
			if (_learned) return;
			_learned = true;
			_wingRest = new Quaternion[wings.Length];
			for (int i = 0; i < wings.Length; i++)
				_wingRest[i] = i < wingRest.Length ? wingRest[i]
				             : wings[i] != null     ? wings[i].localRotation
				             : Quaternion.identity;
		}

		
		[Tooltip("Pale ghosts of the parts, where each is to go: spar, swab, hook, left leaf, right leaf.")]
		public GameObject[] ghosts = new GameObject[5];

		public Quaternion siteTurn = Quaternion.identity;
		public Quaternion landedTurn = Quaternion.identity;

		
		[Tooltip("Where the three ride: Roll in front, the ant in the middle, Snip behind.")]
		public Transform rollSeat;
		[Tooltip("Where the three ride: Roll in front, the ant in the middle, Snip behind.")]
		public Transform antSeat;
		[Tooltip("Where the three ride: Roll in front, the ant in the middle, Snip behind.")]
		public Transform snipSeat;

		[Tooltip("Where it is built, on the sill; and where it is left at the end, on the ledge under the next window.")]
		public Vector3 siteAt;
		[Tooltip("Where it is built, on the sill; and where it is left at the end, on the ledge under the next window.")]
		public Vector3 landedAt;

		[Tooltip("How far ahead of its middle its nose ends (the cotton's tip), in its own measure: they get off over it.")]
		public float noseTip = 6f;
		[Tooltip("Where along it they climb onto the spar, in its own measure: behind the folded wings, so that they walk between them to their loops.")]
		public float boardAt = -1.6f;
		[Tooltip("How far out to its side they walk on the sill, clear of it, to get to where they climb on.")]
		public float sideLane = 3f;

		
		[Header("How its wings sit")]
		[Tooltip("Lying loose on the sill where they were put down: angle up from level, swept back.")]
		public Vector2 loose   = new Vector2(-9f, 34f);
		[Tooltip("Open, to fly: nearly level and little swept, so that from behind and above, where the flight is seen from, the faces of the leaves show (steeper and more swept, they were seen edge on).")]
		public Vector2 open    = new Vector2(8f, 16f);
		[Tooltip("Folded for the crack: straight up and not swept at all, so that each leaf stands square along the body, no wider than the brace.")]
		public Vector2 folded  = new Vector2(90f, 0f);

		public bool Flying { get; set; }

		/// <summary>
		/// how.x turns the wing about its local z and how.y about its local y, with y mirrored for
		/// the left wing so both sweep back alike; for open (8, 16) the left gets Euler(0, -16, 8)
		/// and the right Euler(0, 16, 8), each after its rest turn. A bad index or missing wing is
		/// ignored.
		/// </summary>
		public void Wing (int i, Vector2 how)
		{
			Learn();
			if (i < 0 || i >= wings.Length || wings[i] == null) return;
			float side = i == 0 ? -1f : 1f;
			wings[i].localRotation = _wingRest[i]
			                       * Quaternion.Euler(0f, side * how.y, how.x);
		}

		public IEnumerator Wings (Vector2 from, Vector2 to, float seconds)
		{
			// t runs from 0 to 1 at 1/seconds per second; seconds is floored at 0.01 so a zero
			// duration does not divide by zero.
			for (float t = 0f; t < 1f; t += Time.deltaTime / Mathf.Max(seconds, 0.01f))
			{
				// Smoothstep eases in and out: t = 0.25 gives 0.15625, t = 0.5 gives 0.5.
				float a = t * t * (3f - 2f * t);
				for (int i = 0; i < wings.Length; i++) Wing(i, Vector2.Lerp(from, to, a));
				yield return null;
			}
			// The loop exits before t reaches 1, so the final pose is set exactly here.
			for (int i = 0; i < wings.Length; i++) Wing(i, to);
		}

		public void Tear ()
		{
			if (wholeLeaf != null) wholeLeaf.SetActive(false);
			if (tornLeaf  != null) tornLeaf.SetActive(true);
		}

		/// <summary>
		/// Shows every part, hides all ghosts, swaps in the torn leaf and leaves the wings at
		/// uneven fixed angles.
		/// </summary>
		public void Wrecked ()
		{
			Learn();
			if (body  != null) body.SetActive(true);
			if (brace != null) brace.SetActive(true);
			if (nose  != null) nose.SetActive(true);
			if (silk  != null) silk.SetActive(true);
			if (thorn != null) thorn.SetActive(true);
			if (wings.Length > 0 && wings[0] != null) wings[0].gameObject.SetActive(true);
			if (wings.Length > 1 && wings[1] != null) wings[1].gameObject.SetActive(true);
			if (ghosts != null) foreach (var g in ghosts) if (g != null) g.SetActive(false);
			Tear();
			
			Wing(0, new Vector2(10f, 40f));
			Wing(1, new Vector2(-18f, 82f));
		}

		void Start ()
		{
			if (story != null)
			{
				story.Restored += Show;
				story.Changed  += Show;
			}
			Show();
		}

		void OnDestroy ()
		{
			if (story == null) return;
			story.Restored -= Show;
			story.Changed  -= Show;
		}

		int Mark (string name)
		{
			return story != null ? story[name] : 0;
		}

		
		public void Show ()
		{
			Learn();
			// While Flying, the transform and wings are left alone, so a story change during an
			// animation does not snap the wings back.
			if (Flying) return;

			// Landing outranks every other mark.
			bool landed = Mark("landed") != 0;
			if (landed)
			{
				transform.SetPositionAndRotation(landedAt, landedTurn);
				Wrecked();
				return;
			}
			transform.SetPositionAndRotation(siteAt, siteTurn);

			bool designed = Mark("design") != 0;
			int  done      = Mark("glider");

			// site.leaf counts leaves: 1 shows the left wing, 2 shows both.
			int  glued = Mark("site.leaf");
			bool haveSpar = Mark("site.spar") != 0;
			bool haveSwab = Mark("site.swab")  != 0;
			bool haveHook = Mark("site.hook")  != 0;

			Set(body,  haveSpar);
			Set(brace, haveSwab);
			Set(nose,  haveSwab);
			Set(silk,  haveHook);
			Set(thorn, haveHook);
			if (wings.Length > 0 && wings[0] != null) Set(wings[0].gameObject, glued >= 1);
			if (wings.Length > 1 && wings[1] != null) Set(wings[1].gameObject, glued >= 2);

			// In the same order as ghosts: spar, swab, hook, left leaf, right leaf.
			bool[] fitted = { haveSpar, haveSwab, haveHook, glued >= 1, glued >= 2 };
			for (int i = 0; i < ghosts.Length; i++)
				Set(ghosts[i], designed && !fitted[i] && done == 0);

			// Stage 0 is loose, stage 1 open, stage 2 or more folded.
			Vector2 how = done >= 2 ? folded
			            : done == 1 ? open
			            :             loose;
			for (int i = 0; i < wings.Length; i++) Wing(i, how);

			// Until landing the right wing keeps its whole leaf.
			Set(tornLeaf, false);
			Set(wholeLeaf, true);
		}

		static void Set (GameObject thing, bool on)
		{
			// Skips null and only calls SetActive when the state changes.
			if (thing != null && thing.activeSelf != on) thing.SetActive(on);
		}
	}
}
