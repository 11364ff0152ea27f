% executeLPA's VisiRule analyzer, loaded by the engine at start.
