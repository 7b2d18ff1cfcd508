// Value types of the module's native half, as the code reads them through pointers or by value.

/// <summary>A term of the caller's program (a type or a name), passed by value.</summary>
unsafe struct Term {
    public void* m_node;
}

/// <summary>A vector of 4-byte elements: begin and end words.</summary>
struct Vector {
    public int m_begin;
    public int m_end;
}

/// <summary>A range: begin and end words (see Module1.InitRange).</summary>
struct Range {
    public int m_begin;
    public int m_end;
}

/// <summary>A root slot: its first int is a GC handle.</summary>
struct RootSlot {
    public int m_handle;
}

/// <summary>A handle slot: its first int is a GC handle (Module1.AllocateHandle).</summary>
struct HandleSlot {
    public int m_handle;
}

struct _EXCEPTION_POINTERS {
    public int m_record;
    public int m_context;
}

/// <summary>The attachment part of an Asm or proxy; torn down by the native DestroyAttachment.</summary>
struct Attachment {
    public int m_owner;
}

enum __enative_startup_state { __uninitialized, __initializing, __initialized }

namespace std {
    struct ab { public int m_ptr; }
    struct au { public int m_ptr; }
}

namespace Hex {
    /// <summary>A source tag of the caller's program; Module1.TagId gives its id.</summary>
    struct Tag { public int m_id; }
    struct Error { public int m_ptr; }
    struct Component { public int m_ptr; }
}

namespace g {
    struct Progress {
        public enum State { NotStarted, Started, Finished }
    }

    /// <summary>Starts with the handle slot of the load-failure message.</summary>
    struct LanguageSupport {
        public HandleSlot m_message;
    }

    /// <summary>A root slot: its first int is a GC handle.</summary>
    struct RootSlot {
        public int m_handle;
    }

    struct ThisModule { }
}

namespace Mcd {
    struct Marker { }
}
