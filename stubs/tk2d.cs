/*
 * Stand-in for the 2D Toolkit sprite types that ship with the game: sprites that show one
 * definition of a sprite collection, and an animator that steps through a clip's frames at the
 * clip's fps. Nothing is drawn; the sprite keeps which definition it shows.
 */
using System;
using UnityEngine;

public class tk2dBaseSprite : MonoBehaviour
{
    public enum Anchor
    {
        LowerLeft,
        MiddleCenter
    }

    private tk2dSpriteCollectionData _collection;
    private int _spriteId;
    public bool FlipX;
    public float HeightOffGround;

    public tk2dSpriteCollectionData Collection
    {
        get { return _collection; }
        set { _collection = value; }
    }

    public int spriteId
    {
        get { return _spriteId; }
        set { _spriteId = value; }
    }

    public Renderer renderer
    {
        get { return GetComponent<Renderer>(); }
    }

    public tk2dSpriteAnimator spriteAnimator
    {
        get { return GetComponent<tk2dSpriteAnimator>(); }
    }

    /// <summary>
    /// The real tk2d sprite also rebuilds its mesh for the new id; here only the id changes.
    /// </summary>
    public void SetSprite(int newSpriteId)
    {
        spriteId = newSpriteId;
    }

    /// <summary>
    /// Sorts by height: z is the world y less the height off the ground.
    /// </summary>
    public void UpdateZDepth()
    {
        Vector3 position = transform.position;
        transform.position = new Vector3(position.x, position.y, position.y - HeightOffGround);
    }

    private void Awake()
    {
        if (GetComponent<Renderer>() == null) gameObject.AddComponent<Renderer>();
    }
}

public class tk2dSprite : tk2dBaseSprite
{
}

public class tk2dSpriteAnimator : MonoBehaviour
{
    public tk2dSpriteAnimation Library;
    public int DefaultClipId;
    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> AnimationCompleted;
    private float _clipTime;
    private bool _playing;

    public tk2dSpriteAnimationClip CurrentClip { get; private set; }

    public void Play(string name)
    {
        CurrentClip = Array.Find(Library.clips, clip => clip != null && clip.name == name);
        _clipTime = 0f;
        _playing = CurrentClip != null;
        ShowFrame(0);
    }

    private void Update()
    {
        if (!_playing) return;
        _clipTime += BraveTime.DeltaTime;
        tk2dSpriteAnimationClip clip = CurrentClip;
        int frame = (int)(_clipTime * clip.fps);
        if (clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Loop)
        {
            ShowFrame(frame % clip.frames.Length);
        }
        else if (frame >= clip.frames.Length)
        {
            _playing = false;
            ShowFrame(clip.frames.Length - 1);
            AnimationCompleted?.Invoke(this, clip);
        }
        else
        {
            ShowFrame(frame);
        }
    }

    private void ShowFrame(int index)
    {
        tk2dBaseSprite sprite = GetComponent<tk2dBaseSprite>();
        if (CurrentClip == null || sprite == null) return;
        tk2dSpriteAnimationFrame frame = CurrentClip.frames[index];
        sprite.Collection = frame.spriteCollection;
        sprite.SetSprite(frame.spriteId);
    }
}

public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];
}

[Serializable]
public class tk2dSpriteAnimationClip
{
    public enum WrapMode
    {
        Loop,
        Once
    }

    public string name;
    public float fps;
    public tk2dSpriteAnimationFrame[] frames;
    public WrapMode wrapMode;
}

[Serializable]
public class tk2dSpriteAnimationFrame
{
    public tk2dSpriteCollectionData spriteCollection;
    public int spriteId;
}

public class tk2dSpriteCollectionData : MonoBehaviour
{
    public string spriteCollectionName;
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
}

[Serializable]
public class tk2dSpriteDefinition
{
    public enum FlipMode
    {
        None,
        Tk2d
    }

    public string name;
    public Material material;
    public Material materialInst;
    public FlipMode flipped;
    public Vector2[] uvs;
    public Vector3 position0;
    public Vector3 position1;
    public Vector3 position2;
    public Vector3 position3;
    public Vector3 boundsDataCenter;
    public Vector3 boundsDataExtents;
    public Vector3 untrimmedBoundsDataCenter;
    public Vector3 untrimmedBoundsDataExtents;
    public Vector3[] colliderVertices;
}
