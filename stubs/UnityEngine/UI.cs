// Stand-in for the Unity engine's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events),
// its Camera and Canvas, and its assets: plain fields, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
	public class Camera : Component
	{
		public CameraClearFlags clearFlags;
		public bool orthographic;
		public Color backgroundColor;
		public float nearClipPlane;
		public float farClipPlane;
		public float depth;
		public float orthographicSize;
	}

	public class Canvas : Component
	{
		public RenderMode renderMode;
		public Camera worldCamera;
		public bool pixelPerfect;
		public float planeDistance;
	}

	public class Texture : Object
	{
	}

	public class Texture2D : Texture
	{
	}

	public class Sprite : Object
	{
		/// <summary>
		/// A settable field in this stub. In Unity, Sprite.texture is read-only.
		/// </summary>
		public Texture2D texture;
	}

	public class Shader : Object
	{
	}

	public class Material : Object
	{
		public Shader shader;

		public Material(Shader shader)
		{
			this.shader = shader;
		}

		/// <summary>
		/// Does nothing in this stub. Unity's Material.SetTexture sets the named texture property
		/// on the material.
		/// </summary>
		public void SetTexture(string propertyName, Texture value)
		{
		}
	}
}

namespace UnityEngine.UI
{
	public class Graphic : Component
	{
		public Material material;

		public Material materialForRendering
		{
			get { return material ?? new Material(new Shader { name = "UI/Default" }); }
		}

		/// <summary>
		/// Gives the plain Transform in this stub. In Unity, Graphic.rectTransform is a
		/// RectTransform.
		/// </summary>
		public Transform rectTransform
		{
			get { return transform; }
		}
	}

	public class Image : Graphic
	{
		public Sprite sprite;
		public float fillAmount = 1f;
	}

	public class Text : Graphic
	{
		public string text;
	}

	public class Button : Component
	{
		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		public class ButtonClickedEvent : UnityEvent
		{
		}

		internal override Component Clone()
		{
			var copy = (Button)base.Clone();
			copy.onClick = new ButtonClickedEvent();
			return copy;
		}
	}

	public class CanvasScaler : Component
	{
		public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
		public enum ScreenMatchMode { MatchWidthOrHeight, Expand }

		public ScaleMode uiScaleMode;
		public Vector2 referenceResolution;
		public ScreenMatchMode screenMatchMode;
	}

	public class GraphicRaycaster : Component
	{
	}
}

namespace UnityEngine.EventSystems
{
	public class StandaloneInputModule : Component
	{
	}

	public class TouchInputModule : Component
	{
	}
}

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public class UnityEvent
	{
		readonly List<UnityAction> calls = new List<UnityAction>();

		public void AddListener(UnityAction call)
		{
			calls.Add(call);
		}

		public void RemoveAllListeners()
		{
			calls.Clear();
		}

		public void Invoke()
		{
			foreach (UnityAction call in calls.ToArray())
			{
				call();
			}
		}
	}
}
