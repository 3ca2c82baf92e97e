"""Stand-in for PHASE X Chart Studio, the separate program whose window PHASE X Desktop docks
inside its own. Usage: chart_studio.py [TOKEN]. Opens a Tk window titled
"PHASE X Chart Studio [TOKEN]" (the title the desktop shell looks for), or "PHASE X Chart Studio"
without a token, shows a label and runs until it is closed or killed."""
import sys
import tkinter


def main():
    token = sys.argv[1] if len(sys.argv) > 1 else ""
    title = "PHASE X Chart Studio [%s]" % token if token else "PHASE X Chart Studio"
    root = tkinter.Tk()
    root.title(title)
    root.geometry("640x400")
    root.configure(background="#0b121c")
    tkinter.Label(root, text=title, foreground="#e8eef5", background="#0b121c",
                  font=("Helvetica", 16)).pack(expand=True)
    root.mainloop()


if __name__ == "__main__":
    main()
