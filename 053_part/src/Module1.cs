/*
 * Static helpers for raw pointer work in a Skia-based drawing layer. Most members treat a struct
 * as a slot whose first 8 bytes hold one object pointer, and read, zero, take or move that
 * pointer. SkData reference counts pass through AtomicFetchInt, with AddRef and Release helpers on
 * top. The std-named types are walked as flat arrays: FontData records are 544 bytes apart and
 * SKFontCollection pointers 8 bytes apart, and allocation requests switch helper at 4096 bytes.
 * The other members forward to LEADTOOLS exports or are identity and no-op shims.
 */
using Leadtools;
using Leadtools.Drawing;
using Leadtools.Drawing.Internal;
using Leadtools.Internal;
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static unsafe SkSurface* ReadPointerSlot(SurfaceHandle* slot)
    {
        // Reinterprets the slot's first 8 bytes as an SkSurface pointer. Ownership does not change
        // and the slot still holds the pointer afterwards.
        return *(SkSurface**)slot;
    }

    internal static unsafe int FormatIntToBuffer(int _Value, d.dh* _Buffer, int _Radix)
    {
        // The buffer size passed to _itoa_s is fixed at 10, so the caller's buffer must hold at
        // least 10 bytes whatever the radix. The CRT result code is returned unchanged.
        int ret = _itoa_s(_Value, (sbyte*)_Buffer, 10UL, _Radix);
        return ret;
    }

    internal static unsafe void L_ResourceAdd(RESOURCE_TYPE type, void* handle, int line, char* fileName)
    {
        // Forwards all four arguments unchanged. line and fileName go through to the export as
        // they are, so callers supply their own call site.
        LtSystemExports.L_ResourceAdd(type, handle, line, fileName);
    }

    internal static unsafe void L_ResourceRemove(RESOURCE_TYPE type, void* handle, int line, char* fileName)
    {
        LtSystemExports.L_ResourceRemove(type, handle, line, fileName);
    }

    internal static int L_Drw_LoadDefaultShadowFonts()
    {
        return LtDrwExports.L_Drw_LoadDefaultShadowFonts();
    }

    internal static unsafe void Trace1(sbyte* pszFormat)
    {
        LtKrnExports.Trace1(pszFormat);
    }

    internal static unsafe uint AtomicFetchUInt(uint* _Tgt, uint _Value, std.memory_order _Order)
    {
        // Sends the pointer and value to one of four helpers chosen by memory order. Consume
        // shares a branch with acquire, and acq_rel shares one with seq_cst.
        switch (_Order)
        {
        case std.memory_order.memory_order_relaxed:
            return ReadUintArray(_Tgt, _Value);
        case std.memory_order.memory_order_consume:
        case std.memory_order.memory_order_acquire:
            return WriteUintArray(_Tgt, _Value);
        case std.memory_order.memory_order_release:
            return CompareUintArray(_Tgt, _Value);
        case std.memory_order.memory_order_acq_rel:
        case std.memory_order.memory_order_seq_cst:
            return HashUintArray(_Tgt, _Value);
        default:
            // An order outside the enum calls no helper, so the target memory is left untouched
            // and 0 comes back.
            return 0;
        }
    }

    internal static unsafe int AtomicFetchInt(std._Atomic_int* _Atom, int _Value, std.memory_order _Order)
    {
        uint result;
        // The int target and value are reinterpreted as uint so the same four helpers serve both
        // widths. The dispatch is the same as in AtomicFetchUInt.
        switch (_Order)
        {
        case std.memory_order.memory_order_relaxed:
            result = ReadUintArray((uint*)_Atom, (uint)_Value);
            break;
        case std.memory_order.memory_order_consume:
        case std.memory_order.memory_order_acquire:
            result = WriteUintArray((uint*)_Atom, (uint)_Value);
            break;
        case std.memory_order.memory_order_release:
            result = CompareUintArray((uint*)_Atom, (uint)_Value);
            break;
        case std.memory_order.memory_order_acq_rel:
        case std.memory_order.memory_order_seq_cst:
            result = HashUintArray((uint*)_Atom, (uint)_Value);
            break;
        default:
            result = 0;
            break;
        }
        // The cast back keeps the bit pattern, so a helper result of 0xFFFFFFFF comes back as -1.
        return (int)(result);
    }

    internal static unsafe int AtomicFetchIntOrdered(std._Atomic_int* atom, int value, std.memory_order order)
    {
        return AtomicFetchInt(atom, value, order);
    }

    internal static unsafe SkSurface* ReadPointerSlotCopy(SurfaceHandle* slot)
    {
        // Same read as ReadPointerSlot: the slot keeps its pointer.
        return *(SkSurface**)slot;
    }

    /// <summary>
    /// Zeroes the slot as a 64-bit store and does nothing with the pointer it held. Whoever owned
    /// that pointer must already have taken it.
    /// </summary>
    internal static unsafe SurfaceHandle* ResetPointerSlot(SurfaceHandle* slot)
    {
        *(long*)slot = 0L;
        return slot;
    }

    internal static unsafe SkSurface* TakePointerSlot(SurfaceHandle* slot)
    {
        // The value is read before the slot is cleared. The caller then holds the only copy and
        // the slot reads as null.
        SkSurface* value = *(SkSurface**)slot;
        *(long*)slot = 0L;
        return value;
    }

    internal static unsafe SkColorSpace* ReadColorSpaceSlot(RenderTargetInfo* slot)
    {
        // The color-space pointer lives in the first 8 bytes of RenderTargetInfo. Nothing is
        // released or cleared.
        return *(SkColorSpace**)slot;
    }

    /// <summary>
    /// nullValue is never read. The slot is always zeroed.
    /// </summary>
    internal static unsafe RenderTargetInfo* ResetColorSpaceSlot(RenderTargetInfo* slot, void* nullValue)
    {
        *(long*)slot = 0L;
        return slot;
    }

    internal static unsafe SkColorSpace* TakeColorSpaceSlot(RenderTargetInfo* slot)
    {
        // Take semantics: the old pointer is returned and the slot is left at zero.
        SkColorSpace* value = *(SkColorSpace**)slot;
        *(long*)slot = 0L;
        return value;
    }

    internal static unsafe RenderTargetInfo* MoveColorSpaceSlot(RenderTargetInfo* slot, RenderTargetInfo* that)
    {
        // The source is cleared before the destination is written, so when slot and that are the
        // same address the final store puts the pointer back. Whatever the destination held before
        // is overwritten without any call on it.
        SkColorSpace* value = *(SkColorSpace**)that;
        *(long*)that = 0L;
        *(SkColorSpace**)slot = value;
        return slot;
    }

    internal static unsafe RenderTargetInfo* IdentityColorSpaceSlot(RenderTargetInfo* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void DisposeImageInfo(SkImageInfo* info)
    {
        // Passes the same address to csg as a RenderTargetInfo pointer. This relies on SkImageInfo
        // starting with the same layout.
        csg((RenderTargetInfo*)info);
    }

    internal static unsafe uint* WordAt(WordBlock40* block, int index)
    {
        // The block's first field is a pointer to uint words, and index counts words rather than
        // bytes. For example, index 3 gives that pointer plus 12 bytes.
        return *(uint**)block + index;
    }

    internal static unsafe uint* WordAtConst(WordBlock40* block, int index)
    {
        return *(uint**)block + index;
    }

    internal static unsafe uint* GetWords(WordBlock40* block)
    {
        return *(uint**)block;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsPointerSlotNull(SurfaceHandle* slot)
    {
        // Tests all 64 bits, so only a fully zero slot counts as null.
        return *(long*)slot == 0L;
    }

    internal static unsafe fe* MoveDataSlot(fe* slot, fe* that)
    {
        // The new pointer is read and the source cleared before the old destination value is
        // loaded. If slot == that, oldPtr then reads the cleared zero, nothing is released, and
        // the slot keeps its reference.
        SkData* newPtr = *(SkData**)that;
        *(long*)that = 0L;
        SkData* oldPtr = *(SkData**)slot;
        *(SkData**)slot = newPtr;
        if (oldPtr != null)
        {
            // The release happens only after the slot already holds the new pointer, so the slot
            // never points at an object that may have been freed.
            ReleaseRefCounted((IntBlock4B*)oldPtr);
        }
        return slot;
    }

    internal static unsafe fe* ResetDataSlot(fe* slot)
    {
        *(long*)slot = 0L;
        // Clears the SkData slot without releasing, so the reference it held must already belong
        // elsewhere.
        return slot;
    }

    internal static unsafe GrTexture* ReadTextureSlot(fg* slot)
    {
        return *(GrTexture**)slot;
    }

    internal static unsafe GrTextureProxy* ReadTextureProxySlot(hd* slot)
    {
        return *(GrTextureProxy**)slot;
    }

    internal static unsafe SkData* TakeDataSlot(fe* slot)
    {
        // The returned pointer keeps the slot's reference count contribution and the slot becomes
        // null, so the caller now owns that reference.
        SkData* value = *(SkData**)slot;
        *(long*)slot = 0L;
        return value;
    }

    internal static unsafe void ReplaceDataSlot(fe* slot, SkData* ptr)
    {
        // The new pointer is stored first and the previous one released afterwards. The incoming
        // pointer's count is not raised, so the slot adopts the caller's reference.
        SkData* obj = *(SkData**)slot;
        *(SkData**)slot = ptr;
        if (obj != null)
        {
            ReleaseRefCounted((IntBlock4B*)obj);
        }
    }

    internal static int ToInt32(ulong s)
    {
        // Keeps only the low 32 bits. For example, 0x1_0000_0005 becomes 5 and 0xFFFFFFFF becomes
        // -1.
        return (int)(s);
    }

    internal static unsafe fe* IdentityDataSlot(fe* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Stores obj without touching any reference count, and the slot's previous value gets no
    /// release.
    /// </summary>
    internal static unsafe fe* SetDataSlot(fe* slot, SkData* obj)
    {
        *(SkData**)slot = obj;
        return slot;
    }

    internal static unsafe int L_WinDeleteObject(void* ho, int line, char* fileName)
    {
        // Forwards the handle with the caller's line and file name and returns the export's result
        // as is.
        return LtSystemExports.L_WinDeleteObject(ho, line, fileName);
    }

    internal static long MultiplyLong(long a, long b)
    {
        return a * b;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool FitsInInt32(long value)
    {
        // Casting to int keeps only the low 32 bits, so a value fits only when the round trip is
        // unchanged. For example, 2147483647 gives true, while 2147483648 casts to -2147483648 and
        // gives false.
        return ((int)(value) == value) ? true : false;
    }

    internal static int LongToInt32(long value)
    {
        // Truncates like ToInt32. Call FitsInInt32 first when the value may be out of range.
        return (int)(value);
    }

    internal static unsafe HDC__* L_WinCreateCompatibleDC(HDC__* hdc, int line, char* fileName)
    {
        // The handle is passed as void* and the result cast back, so the types cross the export
        // boundary unchecked.
        return (HDC__*)LtSystemExports.L_WinCreateCompatibleDC((void*)hdc, line, fileName);
    }

    internal static unsafe HBITMAP__* L_WinCreateDIBSection(HDC__* hdc, tagBITMAPINFO* lpbmi, uint usage, void** ppvBits, void* hSection, uint offset, int line, char* fileName)
    {
        // All DIB section arguments pass through unchanged. ppvBits receives whatever the export
        // writes there.
        return (HBITMAP__*)LtSystemExports.L_WinCreateDIBSection((void*)hdc, (void*)lpbmi, usage, ppvBits, hSection, offset, line, fileName);
    }

    internal static unsafe SkNoncopyable* IdentityNoncopyable(SkNoncopyable* value)
    {
        return value;
    }

    internal static unsafe void AddRefCounted(IntBlock4B* counted)
    {
        // Adds 1 with relaxed order. There is no null check here, unlike AddRefData, so counted
        // must be valid.
        AtomicFetchInt((std._Atomic_int*)counted, 1, std.memory_order.memory_order_relaxed);
    }

    internal static unsafe SkData* AddRefData(SkData* obj)
    {
        // A null obj is returned as null without touching any count.
        if (obj != null)
        {
            AtomicFetchInt((std._Atomic_int*)obj, 1, std.memory_order.memory_order_relaxed);
        }
        return obj;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe fe* CopyDataSlot(fe* slot, fe* that)
    {
        // The count is raised before the pointer is stored, so both that and slot hold a counted
        // reference. The value slot held before is not released.
        SkData* obj = *(SkData**)that;
        if (obj != null)
        {
            AtomicFetchInt((std._Atomic_int*)obj, 1, std.memory_order.memory_order_relaxed);
        }
        *(SkData**)slot = obj;
        return slot;
    }

    internal static unsafe SkData* ReadDataSlot(fe* slot)
    {
        return *(SkData**)slot;
    }

    internal static unsafe void FreeRaw(void* p)
    {
        // Hands p to delete as is. p must come from the matching allocator.
        delete(p);
    }

    internal static unsafe void ReleaseRefCounted(IntBlock4B* counted)
    {
        // Adds -1 with acq_rel order. Only when AtomicFetchInt returns 1 does it call
        // GetDataPointer on the same address with 1U; any other result leaves the object alone.
        if (1 == AtomicFetchInt((std._Atomic_int*)counted, -1, std.memory_order.memory_order_acq_rel) && counted != null)
        {
            GetDataPointer((SkData*)counted, 1U);
        }
    }

    internal static unsafe void ReleaseData(SkData* obj)
    {
        // A null obj is skipped, so this is safe to call on an empty pointer.
        if (obj != null)
        {
            ReleaseRefCounted((IntBlock4B*)obj);
        }
    }

    internal static unsafe void ReleaseDataSlot(fe* slot)
    {
        // Releases the held reference but leaves the pointer in the slot, so the slot must not be
        // read or released again afterwards.
        SkData* obj = *(SkData**)slot;
        if (obj != null)
        {
            ReleaseRefCounted((IntBlock4B*)obj);
        }
    }

    internal static int ClampNegativeToZero(int value)
    {
        // The arithmetic shift gives -1 for a negative value and 0 otherwise, and ~ turns that
        // into a mask of 0 or all ones. For example, -5 gives a mask of 0 and a result of 0, while
        // 7 gives a mask of -1 and a result of 7.
        return ~(value >> 31) & value;
    }

    internal static unsafe int SkUTF8_CountUnichars(sbyte* utf8, ulong byteLength)
    {
        int code = SkUTF8_CountUnicharsWithError(utf8, byteLength);
        // A negative error code from the checked count is clamped to 0 with the same mask trick as
        // ClampNegativeToZero. Invalid input and empty input both return 0.
        return ~(code >> 31) & code;
    }

    internal static unsafe float ReadRectLeft(SkRect* rect)
    {
        // Reads the first float of the rect struct directly.
        return *(float*)rect;
    }

    internal static float fabsf(float _X)
    {
        // Widening a float to double and back is exact, so this returns the float's absolute value
        // unchanged in precision.
        return (float)(Math.Abs((double)(_X)));
    }

    internal static float AbsDouble(float _Xx)
    {
        return (float)(Math.Abs((double)(_Xx)));
    }

    internal static unsafe float MeasureTextWidth(SkPaint* paint, void* text, ulong length)
    {
        // Passing null for the bounds argument asks MeasureTextBounds only for the width it
        // returns.
        return MeasureTextBounds(paint, text, length, null);
    }

    internal static unsafe float GetPaintDefaultWidth(SkPaint* paint)
    {
        // Passes null metrics and a scale of 0f, and returns GetFontMetrics' float result as is.
        return GetFontMetrics(paint, null, 0f);
    }

    internal static unsafe int L_PaintDCCallback(_PAINTCALLBACKDATA* pCallbackData, _BITMAPHANDLE* pBitmap, tagRECT* pSrc, tagRECT* pSrcClip, tagRECT* pDest, tagRECT* pDestClip, uint uROP3)
    {
        // The LEADTOOLS structs are passed as void*, and the ROP3 code goes through unchanged.
        return LtDisExports.L_PaintDCCallback((void*)pCallbackData, (void*)pBitmap, (void*)pSrc, (void*)pSrcClip, (void*)pDest, (void*)pDestClip, uROP3);
    }

    internal static unsafe int ReadIRectLeft(SkIRect* rect)
    {
        // Reads the first int of the integer rect directly.
        return *(int*)rect;
    }

    internal static unsafe void* L_LocalAlloc(ulong num, ulong size, int line, char* fileName)
    {
        // Forwards count and element size separately. Any multiplication happens in the export.
        return LtSystemExports.L_LocalAlloc(num, size, line, fileName);
    }

    internal static unsafe void* L_LocalAllocInit(ulong num, ulong size, int line, char* fileName)
    {
        // Same arguments as L_LocalAlloc, but routed to the L_LocalAllocInit export.
        return LtSystemExports.L_LocalAllocInit(num, size, line, fileName);
    }

    internal static unsafe void L_LocalFree(void* ptr, int line, char* fileName)
    {
        // ptr should come from L_LocalAlloc or L_LocalAllocInit, since it goes to the matching
        // export.
        LtSystemExports.L_LocalFree(ptr, line, fileName);
    }

    internal static unsafe void ClearCanvas(SkCanvas* canvas, uint color)
    {
        // SkBlendMode.kSrc replaces destination pixels instead of blending, so a translucent color
        // overwrites the canvas rather than mixing with it.
        SetCanvasBlendMode(canvas, color, SkBlendMode.kSrc);
    }

    internal static int L_GetScreenDpiY()
    {
        return LtSystemExports.L_GetScreenDpiY();
    }

    internal static unsafe SkTypeface* ReadTypefaceSlot(dj* slot)
    {
        // Reads the typeface pointer from the slot's first 8 bytes without changing ownership.
        return *(SkTypeface**)slot;
    }

    /// <summary>
    /// Stores obj with no reference count change and no handling of the previous value.
    /// </summary>
    internal static unsafe dj* SetTypefaceSlot(dj* slot, SkTypeface* obj)
    {
        *(SkTypeface**)slot = obj;
        return slot;
    }

    /// <summary>
    /// Zeroes the typeface slot without releasing what it held.
    /// </summary>
    internal static unsafe dj* ResetTypefaceSlot(dj* slot)
    {
        *(long*)slot = 0L;
        return slot;
    }

    internal static unsafe SkTypeface* TakeTypefaceSlot(dj* slot)
    {
        // Take semantics: returns the old value and leaves the slot zero.
        SkTypeface* value = *(SkTypeface**)slot;
        *(long*)slot = 0L;
        return value;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TypefaceSlotEqualsNull(dj* slot, void* nullValue)
    {
        // nullValue is ignored. The test is purely whether the 64-bit slot is zero.
        return *(long*)slot == 0L;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsTypefaceSlotNull(dj* slot)
    {
        // Same test as TypefaceSlotEqualsNull, without the extra argument.
        return *(long*)slot == 0L;
    }

    internal static unsafe SkTypeface* GetTypeface(dj* slot)
    {
        // Same read as ReadTypefaceSlot.
        return *(SkTypeface**)slot;
    }

    /// <summary>
    /// Reads the second float of the rect, 4 bytes past the field ReadRectLeft reads.
    /// </summary>
    internal static unsafe float ReadRectTop(SkRect* rect)
    {
        return *(float*)((byte*)rect + 4);
    }

    internal static unsafe sbyte* GetStringChars(SkString* str)
    {
        // SkString's first field is a pointer to a block whose characters start 8 bytes in. This
        // returns that character address.
        return *(sbyte**)str + 8;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool NotEqualFontDataIterators(std.jx* iterator, std.jx* _Right)
    {
        // Iterators are equal only when their stored element addresses match.
        return !(*(long*)iterator == *(long*)_Right);
    }

    /// <summary>
    /// Steps the stored address by one 544-byte FontData record.
    /// </summary>
    internal static unsafe std.jx* AdvanceFontDataIterator(std.jx* iterator)
    {
        *(long*)iterator = *(long*)iterator + 544L;
        return iterator;
    }

    internal static unsafe ltdrw_skia.FontData* ReadFontDataPointer(std.jx* iterator)
    {
        // Dereferencing a FontData iterator just yields the address it stores.
        return *(ltdrw_skia.FontData**)iterator;
    }

    /// <summary>
    /// Const variant of the 544-byte step.
    /// </summary>
    internal static unsafe std.jy* AdvanceConstFontDataIterator(std.jy* iterator)
    {
        *(long*)iterator = *(long*)iterator + 544L;
        return iterator;
    }

    internal static unsafe ltdrw_skia.FontData* ReadConstFontDataPointer(std.jy* iterator)
    {
        return *(ltdrw_skia.FontData**)iterator;
    }

    internal static unsafe ltdrw_skia.FontData* IdentityFontData(ltdrw_skia.FontData* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe ltdrw_skia.FontData* FontDataAt(std.cz* vector, ulong _Pos)
    {
        // Element address is the vector's first-field base plus _Pos * 544. For example, _Pos 2
        // gives base + 1088. There is no bounds check.
        return (ltdrw_skia.FontData*)((long)(_Pos * 544UL) + *(long*)vector);
    }

    /// <summary>
    /// Sets the iterator to the vector's first field, which is its begin position.
    /// </summary>
    internal static unsafe std.jx* CopyFontDataIterator(std.cz* vector, std.jx* iterator)
    {
        *(long*)iterator = *(long*)vector;
        return iterator;
    }

    internal static unsafe std.jy* CopyConstFontDataIterator(std.cz* vector, std.jy* iterator)
    {
        *(long*)iterator = *(long*)vector;
        return iterator;
    }

    internal static unsafe void PushFontData(std.cz* vector, ltdrw_skia.FontData* _Val)
    {
        // Hands the vector and the value pointer to cxd.
        cxd(vector, _Val);
    }

    internal static unsafe void ClearFontDataVector(std.cz* vector)
    {
        // Hands the vector to cxv.
        cxv(vector);
    }

    internal static unsafe SkFontMgr* ReadFontManagerSlot(da* slot)
    {
        // Reads the font manager pointer from the slot's first 8 bytes.
        return *(SkFontMgr**)slot;
    }

    /// <summary>
    /// Zeroes the font manager slot without releasing what it held.
    /// </summary>
    internal static unsafe da* ResetFontManagerSlot(da* slot)
    {
        *(long*)slot = 0L;
        return slot;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EqualFontDataIterators(std.jx* iterator, std.jx* _Right)
    {
        // Equality is by stored address, the counterpart of NotEqualFontDataIterators.
        return *(long*)iterator == *(long*)_Right;
    }

    internal static unsafe ltdrw_skia.FontData* ReadFontDataPointerCopy(std.jx* iterator)
    {
        return *(ltdrw_skia.FontData**)iterator;
    }

    /// <summary>
    /// _Pvector is never read. The iterator holds only the element address.
    /// </summary>
    internal static unsafe std.jx* InitFontDataIterator(std.jx* iterator, ltdrw_skia.FontData* _Parg, std._Container_base0* _Pvector)
    {
        *(ltdrw_skia.FontData**)iterator = _Parg;
        return iterator;
    }

    internal static unsafe std.jy* InitConstFontDataIterator(std.jy* iterator, ltdrw_skia.FontData* _Parg, std._Container_base0* _Pvector)
    {
        *(ltdrw_skia.FontData**)iterator = _Parg;
        return iterator;
    }

    internal static unsafe ltdrw_skia.FontData** GetFontDataFirstSlot(std.dd* pair)
    {
        // The first FontData pointer, the vector data and the allocator all resolve to the pair's
        // own address, so these accessors differ only in their return types.
        return (ltdrw_skia.FontData**)pair;
    }

    internal static unsafe ltdrw_skia.FontData** GetFontDataFirstSlotConst(std.dd* pair)
    {
        return (ltdrw_skia.FontData**)pair;
    }

    internal static unsafe std.dg* GetFontDataVectorData(std.dd* pair)
    {
        return (std.dg*)pair;
    }

    internal static unsafe std.dg* GetFontDataVectorDataConst(std.dd* pair)
    {
        return (std.dg*)pair;
    }

    internal static unsafe std.de* GetFontDataAllocator(std.dd* pair)
    {
        return (std.de*)pair;
    }

    /// <summary>
    /// No-op. The pair needs no teardown here.
    /// </summary>
    internal static unsafe void DestroyFontDataPair(std.dd* pair)
    {
    }

    /// <summary>
    /// No-op, so callers may invoke it at any point without effect.
    /// </summary>
    internal static unsafe void OrphanFontDataRange(std.cz* vector, ltdrw_skia.FontData* first, ltdrw_skia.FontData* last)
    {
    }

    internal static unsafe SkFontMgr* GetFontManager(da* slot)
    {
        return *(SkFontMgr**)slot;
    }

    internal static unsafe std.dg* GetFontDataVectorDataOf(std.df* vector)
    {
        return (std.dg*)vector;
    }

    internal static unsafe std.dg* GetFontDataVectorDataOfConst(std.df* vector)
    {
        return (std.dg*)vector;
    }

    internal static unsafe std.de* GetFontDataAllocatorOf(std.df* vector)
    {
        return (std.de*)vector;
    }

    /// <summary>
    /// No-op. Iterators are not checked against each other.
    /// </summary>
    internal static unsafe void CheckFontDataIteratorsCompat(std.jx* iterator, std.jx* _Right)
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool DataSlotEqualsNull(fe* slot, void* nullValue)
    {
        // nullValue is ignored. Only a zero 64-bit slot compares equal.
        return *(long*)slot == 0L;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool FontManagerSlotEqualsNull(da* slot, void* nullValue)
    {
        return *(long*)slot == 0L;
    }

    internal static unsafe std.dg* IdentityFontDataVal(std.dg* _Val)
    {
        return _Val;
    }

    internal static unsafe std.dg* IdentityFontDataValConst(std.dg* _Val)
    {
        return _Val;
    }

    internal static unsafe ltdrw_skia.FontData* ForwardFontData(ltdrw_skia.FontData* _Arg)
    {
        return _Arg;
    }

    internal static unsafe ltdrw_skia.FontData* AddressOfFontData(ltdrw_skia.FontData* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe void ConstructFontData(std.de* allocator, ltdrw_skia.FontData* _Ptr, ltdrw_skia.FontData* source)
    {
        // The allocator argument is ignored. Construction is MergeFontData copying from source
        // into _Ptr.
        MergeFontData(_Ptr, source);
    }

    internal static unsafe void MoveFontDataRange(std.cz* vector, ltdrw_skia.FontData* _First, ltdrw_skia.FontData* _Last, ltdrw_skia.FontData* _Dest)
    {
        // Both the move and copy forms hand the vector to czm or czj as the allocator. The move
        // form discards the returned pointer.
        czm(_First, _Last, _Dest, (std.de*)vector);
    }

    internal static unsafe ltdrw_skia.FontData* CopyFontDataRange(std.cz* vector, ltdrw_skia.FontData* _First, ltdrw_skia.FontData* _Last, ltdrw_skia.FontData* _Dest)
    {
        return czj(_First, _Last, _Dest, (std.de*)vector);
    }

    internal static unsafe ulong MaxFontDataCount(std.cz* vector)
    {
        // This is the largest count whose size times 544 still fits in a ulong, the same bound
        // AllocateFontData checks.
        return 33909456017848440UL;
    }

    internal static unsafe ltdrw_skia.FontData* AllocateFontData(std.de* allocator, ulong _Count)
    {
        void* value;
        // Byte size is the count times 544. For example, 8 records need 4352 bytes and 7 need
        // 3808.
        ulong count = _Count * 544UL;
        // A count past the bound would wrap the multiplication to a small size. The size is forced
        // to ulong.MaxValue instead, so the request cannot succeed quietly with too little memory.
        if (33909456017848440UL < _Count)
        {
            count = ulong.MaxValue;
        }
        // Requests of 4096 bytes or more go to dbd and smaller nonzero ones to @new. So 8 records
        // take the dbd path and 7 take @new.
        if (count >= 4096UL)
        {
            value = dbd(count);
        }
        else if (count != 0UL)
        {
            value = @new(count);
        }
        else
        {
            // A zero count allocates nothing and returns null.
            value = null;
        }
        return (ltdrw_skia.FontData*)(value);
    }

    internal static unsafe std.de* IdentityFontDataAllocator(std.de* allocator)
    {
        return allocator;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsFontManagerSlotNull(da* slot)
    {
        return *(long*)slot == 0L;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDataSlotNull(fe* slot)
    {
        return *(long*)slot == 0L;
    }

    internal static unsafe ulong MaxFontDataAllocatorCount(std.de* allocator)
    {
        // Same bound as MaxFontDataCount. The allocator argument is not read.
        return 33909456017848440UL;
    }

    internal static unsafe std.de* GetFontDataAllocatorConst(std.dd* pair)
    {
        return (std.de*)pair;
    }

    internal static unsafe void MoveFontDataRangeTagged(std.cz* vector, ltdrw_skia.FontData* _First, ltdrw_skia.FontData* _Last, ltdrw_skia.FontData* _Dest, std.ay tag)
    {
        // The tag is ignored. The call is identical to MoveFontDataRange.
        czm(_First, _Last, _Dest, (std.de*)vector);
    }

    internal static unsafe std.de* GetFontDataAllocatorOfConst(std.df* vector)
    {
        return (std.de*)vector;
    }

    internal static unsafe long FontDataCount(ltdrw_skia.FontData** _First, ltdrw_skia.FontData** _Last)
    {
        // Reads the addresses held in the two slots and divides the byte gap by 544. For example,
        // a gap of 1632 bytes gives 3 records.
        return ((*(long*)_Last - *(long*)_First) / 544L);
    }

    internal static ulong MaxFontDataBytes(ulong _Count)
    {
        // Same clamp as AllocateFontData, without allocating. For example, 2 gives 1088, while any
        // count above 33909456017848440 gives ulong.MaxValue.
        ulong count = _Count * 544UL;
        ulong maxMem;
        if (33909456017848440UL >= _Count)
        {
            maxMem = count;
        }
        else
        {
            maxMem = ulong.MaxValue;
        }
        count = maxMem;
        return count;
    }

    internal static unsafe void DestroyFontData(std.de* allocator, ltdrw_skia.FontData* _Ptr)
    {
        // The allocator is ignored. Destruction is GetFontDataPointer on _Ptr with 0U.
        GetFontDataPointer(_Ptr, 0U);
    }

    internal static unsafe ltdrw_skia.FontData* UnfancyFontData(ltdrw_skia.FontData* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe long FontDataDistance(ltdrw_skia.FontData** _First, ltdrw_skia.FontData** _Last, std.random_access_iterator_tag tag)
    {
        // Same calculation as FontDataCount. The iterator tag only selects this overload.
        return ((*(long*)_Last - *(long*)_First) / 544L);
    }

    internal static unsafe ltdrw_skia.FontData* IdentityFontDataSource(ltdrw_skia.FontData* _Src, long unused)
    {
        // The second argument is never read.
        return _Src;
    }

    /// <summary>
    /// Writes the new address into the caller's iterator slot.
    /// </summary>
    internal static unsafe void SetFontDataIterator(ltdrw_skia.FontData** _It, ltdrw_skia.FontData* _UIt)
    {
        *_It = _UIt;
    }

    internal static unsafe ltdrw_skia.FontData* ForwardFontDataMove(ltdrw_skia.FontData* _Arg)
    {
        return _Arg;
    }

    internal static unsafe ltdrw_skia.FontData* ForwardFontDataCopy(ltdrw_skia.FontData* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void ConstructJoinedFontData(std.de* allocator, ltdrw_skia.FontData* _Ptr, ltdrw_skia.FontData* source)
    {
        // Unlike the two Merge-based constructors, this builds the element with JoinFontData.
        JoinFontData(_Ptr, source);
    }

    internal static unsafe ltdrw_skia.FontData* ForwardFontDataValue(ltdrw_skia.FontData* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void ConstructMergedFontData(std.de* allocator, ltdrw_skia.FontData* _Ptr, ltdrw_skia.FontData* source)
    {
        MergeFontData(_Ptr, source);
    }

    /// <summary>
    /// Same order as MoveColorSpaceSlot: the source is zeroed before the destination is written,
    /// and the destination's old pointer is overwritten without any call on it.
    /// </summary>
    internal static unsafe dj* MoveTypefaceSlot(dj* slot, dj* that)
    {
        SkTypeface* value = *(SkTypeface**)that;
        *(long*)that = 0L;
        *(SkTypeface**)slot = value;
        return slot;
    }

    internal static unsafe std._Unused_parameter* InitUnusedParameter(std._Unused_parameter* parameter, std.ai* unused)
    {
        // Returns parameter untouched. The second argument is not read.
        return parameter;
    }

    internal static unsafe void AdoptIteratorBase(std._Iterator_base0* iterator, void* unused)
    {
    }

    internal static unsafe SkFontMgr* TakeFontManagerSlot(da* slot)
    {
        // Take semantics for the font manager slot: the old pointer is returned and the slot
        // zeroed.
        SkFontMgr* value = *(SkFontMgr**)slot;
        *(long*)slot = 0L;
        return value;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StringEndsWith(SkString* str, sbyte* suffixStr)
    {
        // The suffix is tested against the same character address GetStringChars returns, 8 bytes
        // into the block SkString points at.
        return SkStrEndsWith(*(sbyte**)str + 8, suffixStr);
    }

    internal static unsafe int ReadFontStyleWeight(SkFontStyle* style)
    {
        // The style's first 16 bits are read as unsigned and widened, so values 0 to 65535 come
        // back non-negative.
        return (int)(*(ushort*)style);
    }

    internal static unsafe void ReleaseDataObject(SkData* obj)
    {
        // Same null-checked release as ReleaseData.
        if (obj != null)
        {
            ReleaseRefCounted((IntBlock4B*)obj);
        }
    }

    internal static unsafe sbyte* CopyMemory(sbyte* _First1, sbyte* _First2, ulong _Count)
    {
        // memmove permits overlapping ranges, so this also serves shifting bytes within one
        // buffer. The destination pointer is returned.
        return (sbyte*)(memmove((void*)(_First1), (void*)(_First2), _Count));
    }

    internal static unsafe ulong MaxCharAllocatorCount(std.ef* allocator)
    {
        // Character allocation has no element-size factor, so the limit is the full ulong range.
        return ulong.MaxValue;
    }

    internal static unsafe std.ef* GetStringAllocator(std.ee* pair)
    {
        return (std.ef*)pair;
    }

    internal static unsafe std.ef* GetStringAllocatorOf(std.ec* str)
    {
        return (std.ef*)str;
    }

    internal static unsafe ulong* MinOf(ulong* _Left, ulong* _Right)
    {
        ulong* value;
        // On a tie, _Left is returned, since the test is *_Right >= *_Left.
        if (*_Right >= *_Left)
        {
            value = _Left;
        }
        else
        {
            value = _Right;
        }
        return value;
    }

    internal static long MaxLong()
    {
        // Same value as long.MaxValue.
        return 9223372036854775807L;
    }

    internal static unsafe ulong MaxDifference(std.eh* limits)
    {
        // The limits argument is ignored and long.MaxValue is returned as unsigned.
        return 9223372036854775807UL;
    }

    internal static unsafe std.ed* GetStringData(std.ee* pair)
    {
        return (std.ed*)pair;
    }

    internal static unsafe std.ed* GetStringDataOf(std.ec* str)
    {
        return (std.ed*)str;
    }

    internal static unsafe ulong* MaxOf(ulong* _Left, ulong* _Right)
    {
        ulong* value;
        // On a tie, _Left is returned here too.
        if (*_Left >= *_Right)
        {
            value = _Left;
        }
        else
        {
            value = _Right;
        }
        return value;
    }

    internal static unsafe void* AllocateRaw(ulong _Bytes)
    {
        // Allocates through @new directly, with no size threshold or zero check.
        return @new(_Bytes);
    }

    internal static unsafe void* AllocateBytes(ulong _Bytes)
    {
        // Same thresholds as the typed allocators: 4096 bytes or more go to dbd, 1 to 4095 to
        // @new, and 0 returns null without allocating.
        if (_Bytes >= 4096UL)
        {
            return dbd(_Bytes);
        }
        if (_Bytes != 0UL)
        {
            return @new(_Bytes);
        }
        return null;
    }

    internal static ulong IdentityCount(ulong _Count)
    {
        return _Count;
    }

    internal static unsafe sbyte* AllocateChars(std.ef* allocator, ulong _Count)
    {
        void* value;
        // The count is already in bytes, so 4096 characters take the dbd path and 4095 take @new.
        if (_Count >= 4096UL)
        {
            value = dbd(_Count);
        }
        else if (_Count != 0UL)
        {
            value = @new(_Count);
        }
        else
        {
            value = null;
        }
        return (sbyte*)(value);
    }

    internal static unsafe sbyte* IdentityChars(sbyte* _Ptr)
    {
        return _Ptr;
    }

    /// <summary>
    /// Placement form: the size is ignored and the given address returned, so no memory is
    /// allocated.
    /// </summary>
    internal static unsafe void* @new(ulong _Size, void* _Where)
    {
        return _Where;
    }

    internal static unsafe sbyte** ForwardCharPointer(sbyte** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies the pointer value only. The characters it points to are not copied.
    /// </summary>
    internal static unsafe void AssignStringPointer(std.ef* allocator, sbyte** _Ptr, sbyte** source)
    {
        *_Ptr = *source;
    }

    internal static ulong IdentityLength(ulong _Len)
    {
        return _Len;
    }

    /// <summary>
    /// No-op. Containers here keep no iterator bookkeeping.
    /// </summary>
    internal static unsafe void OrphanAll(std._Container_base0* container)
    {
    }

    /// <summary>
    /// No-op, so calling it leaves the string's fields as they are.
    /// </summary>
    internal static unsafe void TidyString(std.ec* str)
    {
    }

    internal static unsafe std.ef* GetStringAllocatorConst(std.ee* pair)
    {
        return (std.ef*)pair;
    }

    internal static unsafe std.ef* GetStringAllocatorOfConst(std.ec* str)
    {
        return (std.ef*)str;
    }

    /// <summary>
    /// No-op. A char pointer needs no destruction.
    /// </summary>
    internal static unsafe void DestroyCharPointer(std.ef* allocator, sbyte** _Ptr)
    {
    }

    internal static unsafe sbyte** IdentityCharPointer(sbyte** _Val)
    {
        return _Val;
    }

    internal static unsafe std.ef* IdentityCharAllocator(std.ef* allocator)
    {
        return allocator;
    }

    /// <summary>
    /// Returns the buffer unchanged. No field is initialised.
    /// </summary>
    internal static unsafe std.ed._Bxty* InitStringBuffer(std.ed._Bxty* buffer)
    {
        return buffer;
    }

    /// <summary>
    /// No-op counterpart of InitStringBuffer.
    /// </summary>
    internal static unsafe void DestroyStringBuffer(std.ed._Bxty* buffer)
    {
    }

    internal static unsafe std.ed* GetStringDataConst(std.ee* pair)
    {
        return (std.ed*)pair;
    }

    internal static unsafe std.ed* GetStringDataOfConst(std.ec* str)
    {
        return (std.ed*)str;
    }

    /// <summary>
    /// Copies exactly one byte.
    /// </summary>
    internal static unsafe void AssignChar(sbyte* _Left, sbyte* _Right)
    {
        *_Left = *_Right;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool NotEqualFontCollectionIterators(std.ke* iterator, std.ke* _Right)
    {
        // Compares stored slot addresses. Iterators match only at the same position.
        return !(*(long*)iterator == *(long*)_Right);
    }

    /// <summary>
    /// Each element is one 8-byte pointer, so one step adds 8 to the stored address.
    /// </summary>
    internal static unsafe std.ke* AdvanceFontCollectionIterator(std.ke* iterator)
    {
        *(long*)iterator = *(long*)iterator + 8L;
        return iterator;
    }

    internal static unsafe ltdrw_skia.SKFontCollection** ReadFontCollectionPointer(std.ke* iterator)
    {
        // The iterator stores the address of a pointer slot, which is returned as is.
        return *(ltdrw_skia.SKFontCollection***)iterator;
    }

    internal static unsafe std.kf* AdvanceConstFontCollectionIterator(std.kf* iterator)
    {
        *(long*)iterator = *(long*)iterator + 8L;
        return iterator;
    }

    internal static unsafe ltdrw_skia.SKFontCollection** ReadConstFontCollectionPointer(std.kf* iterator)
    {
        return *(ltdrw_skia.SKFontCollection***)iterator;
    }

    /// <summary>
    /// Points the iterator at the vector's first field, its begin position.
    /// </summary>
    internal static unsafe std.kf* CopyConstFontCollectionIterator(std.kg* vector, std.kf* iterator)
    {
        *(long*)iterator = *(long*)vector;
        return iterator;
    }

    internal static unsafe void AssignFontCollectionSlot(std.kg* vector, ltdrw_skia.SKFontCollection** _Val)
    {
        // Hands the vector and the slot pointer to dcw.
        dcw(vector, _Val);
    }

    internal static unsafe void ClearFontCollections(std.kg* vector)
    {
        // Hands the vector to ddj.
        ddj(vector);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EqualFontCollectionIterators(std.ke* iterator, std.ke* _Right)
    {
        return *(long*)iterator == *(long*)_Right;
    }

    /// <summary>
    /// _Pvector is ignored. Only the slot address is stored.
    /// </summary>
    internal static unsafe std.kf* InitConstFontCollectionIterator(std.kf* iterator, ltdrw_skia.SKFontCollection** _Parg, std._Container_base0* _Pvector)
    {
        *(ltdrw_skia.SKFontCollection***)iterator = _Parg;
        return iterator;
    }

    internal static unsafe ltdrw_skia.SKFontCollection*** GetFontCollectionFirstSlot(std.kh* pair)
    {
        // The first slot, the end accessor and the allocator all share the pair's own address.
        return (ltdrw_skia.SKFontCollection***)pair;
    }

    internal static unsafe std.ki* ReadFontCollectionEnd(std.kh* pair)
    {
        return (std.ki*)pair;
    }

    internal static unsafe std.kj* GetFontCollectionAllocator(std.kh* pair)
    {
        return (std.kj*)pair;
    }

    internal static unsafe void DestroyFontCollectionPair(std.kh* pair)
    {
    }

    internal static unsafe void OrphanFontCollectionRange(std.kg* vector, ltdrw_skia.SKFontCollection** first, ltdrw_skia.SKFontCollection** last)
    {
    }

    /// <summary>
    /// No-op. The SKFontCollection pointers are left as they are and nothing they point to is
    /// touched.
    /// </summary>
    internal static unsafe void DestroyFontCollectionRange(std.kg* vector, ltdrw_skia.SKFontCollection** _First, ltdrw_skia.SKFontCollection** _Last)
    {
    }

    internal static unsafe std.ki* GetFontCollectionValOf(std.kk* vector)
    {
        return (std.ki*)vector;
    }

    internal static unsafe std.kj* GetFontCollectionAllocatorOf(std.kk* vector)
    {
        return (std.kj*)vector;
    }

    internal static unsafe void CheckFontCollectionIteratorsCompat(std.ke* iterator, std.ke* _Right)
    {
    }

    internal static unsafe std.ke* InitFontCollectionIterator(std.ke* iterator, ltdrw_skia.SKFontCollection** _Parg, std._Container_base0* _Pvector)
    {
        *(ltdrw_skia.SKFontCollection***)iterator = _Parg;
        return iterator;
    }

    internal static unsafe ltdrw_skia.SKFontCollection*** GetFontCollectionFirstSlotConst(std.kh* pair)
    {
        return (ltdrw_skia.SKFontCollection***)pair;
    }

    internal static unsafe std.ki* ReadFontCollectionEndConst(std.kh* pair)
    {
        return (std.ki*)pair;
    }

    internal static unsafe std.ki* GetFontCollectionValOfConst(std.kk* vector)
    {
        return (std.ki*)vector;
    }

    internal static unsafe std.ki* IdentityFontCollectionSlot(std.ki* _Val)
    {
        return _Val;
    }

    internal static unsafe ltdrw_skia.SKFontCollection** AddressOfFontCollection(ltdrw_skia.SKFontCollection** _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe void DestroyFontCollectionPointer(std.kj* allocator, ltdrw_skia.SKFontCollection** _Ptr)
    {
    }

    internal static unsafe ltdrw_skia.SKFontCollection** ForwardFontCollectionPointer(ltdrw_skia.SKFontCollection** _Arg)
    {
        return _Arg;
    }

    internal static unsafe void AssignFontCollectionPointer(std.kj* allocator, ltdrw_skia.SKFontCollection** _Ptr, ltdrw_skia.SKFontCollection** source)
    {
        *_Ptr = *source;
    }

    internal static unsafe void DestroyFontCollectionItems(ltdrw_skia.SKFontCollection** _First, ltdrw_skia.SKFontCollection** _Last, std.kj* _Al)
    {
    }

    internal static unsafe void MoveFontCollectionRange(std.kg* vector, ltdrw_skia.SKFontCollection** _First, ltdrw_skia.SKFontCollection** _Last, ltdrw_skia.SKFontCollection** _Dest)
    {
        // Both move and copy go through det with the vector cast as allocator. Only the copy form
        // returns det's result.
        det(_First, _Last, _Dest, (std.kj*)vector);
    }

    internal static unsafe ltdrw_skia.SKFontCollection** CopyFontCollectionRange(std.kg* vector, ltdrw_skia.SKFontCollection** _First, ltdrw_skia.SKFontCollection** _Last, ltdrw_skia.SKFontCollection** _Dest)
    {
        return det(_First, _Last, _Dest, (std.kj*)vector);
    }

    internal static unsafe ulong MaxFontCollectionCount(std.kg* vector)
    {
        // This is the largest count whose size times 8 fits in a ulong, the bound
        // AllocateFontCollectionArray checks.
        return 2305843009213693951UL;
    }

    internal static unsafe ltdrw_skia.SKFontCollection** AllocateFontCollectionArray(std.kj* allocator, ulong _Count)
    {
        void* value;
        // Byte size is the count times 8. For example, 512 pointers need 4096 bytes and 511 need
        // 4088.
        ulong count = _Count * 8UL;
        if (2305843009213693951UL < _Count)
        {
            count = ulong.MaxValue;
        }
        // At 4096 bytes or more dbd is used, so 512 entries go to dbd and 511 to @new. Zero yields
        // null.
        if (count >= 4096UL)
        {
            value = dbd(count);
        }
        else if (count != 0UL)
        {
            value = @new(count);
        }
        else
        {
            value = null;
        }
        return (ltdrw_skia.SKFontCollection**)(value);
    }

    internal static unsafe std.kj* IdentityFontCollectionAllocator(std.kj* allocator)
    {
        return allocator;
    }

    /// <summary>
    /// Same bound as MaxFontCollectionCount. The allocator is not read.
    /// </summary>
    internal static unsafe ulong MaxFontCollectionAllocatorCount(std.kj* allocator)
    {
        return 2305843009213693951UL;
    }

    internal static unsafe std.kj* GetFontCollectionAllocatorConst(std.kh* pair)
    {
        return (std.kj*)pair;
    }

    internal static unsafe void MoveFontCollectionRangeTagged(std.kg* vector, ltdrw_skia.SKFontCollection** _First, ltdrw_skia.SKFontCollection** _Last, ltdrw_skia.SKFontCollection** _Dest, std.ai tag)
    {
        // The tag is ignored. The call is the same det call as MoveFontCollectionRange.
        det(_First, _Last, _Dest, (std.kj*)vector);
    }

    internal static unsafe std.kj* GetFontCollectionAllocatorOfConst(std.kk* vector)
    {
        return (std.kj*)vector;
    }

    internal static unsafe std._Really_trivial_ptr_iterator_tag* InitTrivialIteratorTag(std._Really_trivial_ptr_iterator_tag* tag, ltdrw_skia.SKFontCollection*** first, ltdrw_skia.SKFontCollection*** last)
    {
        // Returns tag as is. Neither range argument is read.
        return tag;
    }

    /// <summary>
    /// No-op, so the slots in the range keep whatever they held.
    /// </summary>
    internal static unsafe void ConstructFontCollectionRange(ltdrw_skia.SKFontCollection** first, ltdrw_skia.SKFontCollection** last, std.kj* allocator, std.ai tag)
    {
    }

    internal static unsafe long FontCollectionDistance(ltdrw_skia.SKFontCollection*** _First, ltdrw_skia.SKFontCollection*** _Last)
    {
        // The gap between the two stored addresses is in bytes, and >> 3 divides by the 8-byte
        // pointer size. For example, a gap of 24 gives 3 entries.
        return (*(long*)_Last - *(long*)_First) >> 3;
    }
}
